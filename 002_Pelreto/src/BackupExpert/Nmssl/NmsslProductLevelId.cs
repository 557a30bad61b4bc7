/*
 * Product level codes; each custom variant is its base level plus 0x50.
 */
namespace Pelreto.BackupExpert.Nmssl
{
	[System.Flags]
	internal enum NmsslProductLevelId
	{
		_INVALID=0x000,
		COMBINATION=0x100,
		Free=0x200,
		Free_Custom=0x250,
		Home=0x300,
		Home_Custom=0x350,
		Light=0x400,
		Light_Custom=0x450,
		Pro=0x500,
		Pro_Custom=0x550,
		Enterprise=0x600,
		Enterprise_Custom=0x650,
		Ultimate=0x700,
		Ultimate_Custom=0x750,
		/// <summary>
		/// These bounds form a half-open range: from 0x100 up to, but not including, 0x751.
		/// </summary>
		MINIMUM=0x100,
		MAXIMUM_PLUS_ONE=0x751
	};
}
