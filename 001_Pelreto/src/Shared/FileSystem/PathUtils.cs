/*
 * Builds each PathUtil variant once and caches it alongside the Windows string comparison settings
 * and several path-separator character sets.
 */
using System;

namespace Pelreto.Shared.FileSystem
{
    internal static class PathUtils
    {
        /// <summary>
        /// These are built once, when the class is first initialized, so each SlowGet_ call runs
        /// only once.
        /// </summary>
        internal static readonly PathUtil
            Windows        = PathUtil.SlowGet_Windows(),
            ZipWindows     = PathUtil.SlowGet_ZipWindows(),
            ZipCloud       = PathUtil.SlowGet_ZipCloud(),
            MsAzureBlob    = PathUtil.SlowGet_MsAzureBlob(),
            MsAzureFile    = PathUtil.SlowGet_MsAzureFile(),
            AwsS3          = PathUtil.SlowGet_AwsS3(),
            Linux          = PathUtil.SlowGet_Linux();

        /// <summary>
        /// Static field initializers run in textual order, so Windows is already set here; moving
        /// these fields above it would make them read null.
        /// </summary>
        internal static readonly StringComparison
            WindowsComparison   = Windows.Comparison;

        internal static readonly StringComparer
            WindowsComparer     = Windows.Comparer;

        internal static readonly char[]
            RgSep_BOTH          = new char[] { '\\', '/' },
            RgSep_OnlySlashBack = new char[] { '\\' },
            RgSep_OnlySlashForward = new char[] { '/' };
    }
}
