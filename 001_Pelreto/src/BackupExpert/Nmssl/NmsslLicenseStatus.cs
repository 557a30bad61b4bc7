/*
 * License statuses count in hundreds: New, OK and Warning (0 to 200) allow use of the product, and
 * Suspended and above (300 to 500) do not. New is 0, the enum's default.
 */
namespace Pelreto.BackupExpert.Nmssl
{
    /// <summary>
    /// The possible license status values
    /// </summary>
    internal enum NmsslLicenseStatus
    {
        #region Statuses that indicate it's possible to use the associated product

        New = 000,

        OK = 100,

        Warning = 200,

        #endregion

        #region Statuses that indicate it's NOT possible to use the associated product

        Suspended = 300,

        NotFound = 400,

        Error = 500,

        #endregion
    }
}
