/*
 * Each extension keeps its leading dot, so a base name plus a constant gives the full name, e.g.
 * "data" + Archive is "data.zip". All but Archive begin with ".bakex-".
 */
namespace Pelreto.BackupExpert
{
    /// <summary>
    /// The default file extensions
    /// </summary>
    internal static class FileExtensions
    {
        internal const string Archive = ".zip";

        internal const string DecryptedFile = ".bakex-decd";

        internal const string EncryptedFile = ".bakex-encd";

        internal const string RawBakFile = ".bakex-rawf";

        internal const string RawBakFolder = ".bakex-rawd";

        /// <summary>
        /// Three longer volume extensions begin with this text, so only a whole-suffix comparison
        /// tells them apart.
        /// </summary>
        internal const string LogicalLgDrive = ".bakex-vol";

        internal const string LogicalExDrive = ".bakex-vol-ex";

        internal const string LogicalVssDrive = ".bakex-vol-vss";

        internal const string LogicalPhDrive = ".bakex-vol-ph";

        internal const string PhysicalDrive = ".bakex-drv-ph";

        internal const string BakExSettings = ".bakex-settings";
    }
}
