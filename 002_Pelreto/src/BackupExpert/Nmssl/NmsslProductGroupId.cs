/*
 * Product group codes, stepped by 0x100, with zero marking an invalid group.
 */
namespace Pelreto.BackupExpert.Nmssl
{
	internal enum NmsslProductGroupId
	{
		_INVALID=0x000,
		BakEx_COMBINATION=0x100,
		BakEx_Mobile=0x200,
		BakEx_Desktop=0x300,
		BakEx_Server=0x400
	};
}
