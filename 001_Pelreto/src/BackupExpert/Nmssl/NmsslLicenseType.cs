/*
 * License types are numbered k << 8 for k from 1 to 9, so Free is 0x200. MINIMUM and MAXIMUM equal
 * COMBINATION and Company, which bounds all nine types.
 */
namespace Pelreto.BackupExpert.Nmssl
{
    /// <summary>
    /// The possible license type values
    /// </summary>
    internal enum NmsslLicenseType
    {
        _INVALID = 0,

        COMBINATION = 1 << 8,

        Free = 2 << 8,

        Trial = 3 << 8,

        Student = 4 << 8,

        MsStore = 5 << 8,

        Individual = 6 << 8,

        Team = 7 << 8,

        Division = 8 << 8,

        Company = 9 << 8,

        MINIMUM = 1 << 8,

        MAXIMUM = 9 << 8
    }
}
