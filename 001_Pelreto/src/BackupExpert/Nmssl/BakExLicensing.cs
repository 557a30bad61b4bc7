/*
 * Keeps one process-wide license, built from the license files in an "nmssl" folder beside the
 * assembly, and reloads it only when needed. GetCurrent and IsCurrentLicenseOkNow read the cached
 * license and reload it synchronously through CheckLoadLicenseInfo when it is missing or expired.
 * StartLoadingLicenseInfo runs the same check on a background task. CheckLoadLicenseInfo skips the
 * disk read while the cached license is unexpired and was loaded within the last 1440 minutes.
 * Disk loads are serialized by a lock, while the static fields are published between memory
 * barriers so other threads see a consistent set.
 */
using Pelreto.Shared;
using Pelreto.Shared.FileSystem;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Pelreto.BackupExpert.Nmssl
{
    /// <summary>
    /// Provides licensing support for the application.
    /// </summary>
    internal static class BakExLicensing {
        #region constants

        // Define license SKU for the premium version
        internal const string skuBakEx_2021 = "9NNTJ9LWW570";

        // Define license SKU for the free version
        internal const string skuBakEx_App = "9MVCC15C8KNK";

        // Define license SKU for the free version (1 year subscription)
        internal const string skuBakEx_AppSubscriptYear = "9MZHC1XG21ZD";

        // Define license SKU for the free version (1 month subscription)
        internal const string skuBakEx_AppSubscriptMonth = "9PHGXS11GPVH";

        /// <summary>
        /// NetAdmin SKUs come in blocks of four that share a trailing number, one for each
        /// combination of subs or 2021 with subscript or perpetual.
        /// </summary>
        internal const string skuNetAdmin_subs_subscript_5     = "9NMCTM0SGK5L";
        internal const string skuNetAdmin_subs_perpetual_5     = "9P85W82P054V";
        internal const string skuNetAdmin_2021_subscript_5     = "9NJ4W645603H";
        internal const string skuNetAdmin_2021_perpetual_5     = "9NTD26M4H55L"; // NetAdmin 2021 perpetual

        internal const string skuNetAdmin_subs_subscript_10    = "9N1WW061DL6M";
        internal const string skuNetAdmin_subs_perpetual_10    = "9MX75W49HS4K";
        internal const string skuNetAdmin_2021_subscript_10    = "9MSVKHLDCZZF";
        internal const string skuNetAdmin_2021_perpetual_10    = "9N2XJSXM3GL4";

        internal const string skuNetAdmin_subs_subscript_20    = "9P68BTGJVR9Q";
        internal const string skuNetAdmin_subs_perpetual_20    = "9PKP6QZGPLR4";
        internal const string skuNetAdmin_2021_subscript_20    = "9NW7MCPFHK7V";
        internal const string skuNetAdmin_2021_perpetual_20    = "9PN7QWT7TTWS";

        internal const string skuNetAdmin_subs_subscript_50    = "9MXHSQ2KMPG1";
        internal const string skuNetAdmin_subs_perpetual_50    = "9MTBJVRBQH8N";
        internal const string skuNetAdmin_2021_subscript_50    = "9PBF4N4L2ZLQ";
        internal const string skuNetAdmin_2021_perpetual_50    = "9NKB20RQS0SF";

        internal const string skuNetAdmin_subs_subscript_100   = "9PL958CMV39Q";
        internal const string skuNetAdmin_subs_perpetual_100   = "9P42MV9T034V";
        internal const string skuNetAdmin_2021_subscript_100   = "9NL3VWW494NS";
        internal const string skuNetAdmin_2021_perpetual_100   = "9P48JWWMHP7L";

        internal const string skuNetAdmin_subs_subscript_200   = "9NRD9WSG1PSC";
        internal const string skuNetAdmin_subs_perpetual_200   = "9NW64D9FF3T1";
        internal const string skuNetAdmin_2021_subscript_200   = "9NH3ZSHM4JJB";
        internal const string skuNetAdmin_2021_perpetual_200   = "9PHKFGX4M5ZR";

        internal const string skuNetAdmin_subs_subscript_500   = "9PGJKZH8K44V";
        internal const string skuNetAdmin_subs_perpetual_500   = "9P8319HH5VL7";
        internal const string skuNetAdmin_2021_subscript_500   = "9NXWKR9BHFVQ";
        internal const string skuNetAdmin_2021_perpetual_500   = "9MVZLZ1RN74P";

        internal const string skuNetAdmin_subs_subscript_1_000 = "9NKPP3LP21GF";
        internal const string skuNetAdmin_subs_perpetual_1_000 = "9NN5CB056KZG";
        internal const string skuNetAdmin_2021_subscript_1_000 = "9NXFK8Q0S2NF";
        internal const string skuNetAdmin_2021_perpetual_1_000 = "9MZD1S2GMPPD";

        #endregion constants

        #region private static data

        /// <summary>
        /// Lock object that lets only one thread at a time run DoLoadLicenseInfo's folder scan and
        /// license construction.
        /// </summary>
        private static readonly object objSync = new object();

        /// <summary>
        /// Replaced together with license on each load, and read through AllLicenseFiles.
        /// </summary>
        private static RoArr<NmsslLicense> allLicenseFiles = default;

        private static NmsslLicense license = null;

        /// <summary>
        /// Updated only when a load yields a non-null license, so it can outlive a later null load.
        /// </summary>
        private static NmsslLicense lastNotNull = null;

        /// <summary>
        /// Volatile so that a task assigned by StartLoadingLicenseInfo on one thread is visible on
        /// the others.
        /// </summary>
        private static volatile Task task = null;

        private static bool hasChangedOrExpired = false;

        /// <summary>
        /// Minute count from Util.GetTotalMinutesUtcNow taken at the last completed load, and used
        /// by CheckLoadLicenseInfo's daily refresh rule.
        /// </summary>
        private static volatile uint minLastCheck = 0;

        #endregion private static data

        #region public static properties

        /// <summary>
        /// Returns the cached license when it is present and unexpired, and otherwise reloads on
        /// the calling thread before re-reading the field.
        /// </summary>
        internal static NmsslLicense GetCurrent() {
            Thread.MemoryBarrier();

            // The pattern copies the field into a local, so the expiry test and the return value
            // use the same instance even if another thread swaps the field.
            if (license is not NmsslLicense returnValue || returnValue.HasExpired(DateTime.UtcNow)) {
                // The bool result is discarded because the field is read again right after the
                // reload.
                _ = CheckLoadLicenseInfo();
                returnValue = license;
            }

            return returnValue;
        }


        internal static NmsslLicense LastNotNull {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { Thread.MemoryBarrier(); return lastNotNull; }
        }

        #endregion public static properties

        #region public static methods

        /// <summary>
        /// Returns false with a localized message when there is no license, or it is invalid, or it
        /// is not usable for this build version at the current UTC time.
        /// </summary>
        internal static bool IsCurrentLicenseOkNow(bool dontAsk, out string strErrMsg) {
            strErrMsg = null;

            // check the license for validity
            var currentLicense = GetCurrent();

            if (currentLicense == null || !currentLicense.IsValid || !currentLicense.IsUsable(DateTime.UtcNow, BakExAppBuild.AssemblyVersion)) {
                strErrMsg = "Error_License_InvalidOrExpired";
                // The resource key is replaced by its localized text.
                strErrMsg = BakExApplication.GetLocStr(strErrMsg);
                return false;
            }
            return true;
        }

        internal static Task LoadingTask { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return task; } }

        internal static bool HasChangedOrExpired { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return hasChangedOrExpired; } }

        private static RoArr<NmsslLicense> AllLicenseFiles {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { Thread.MemoryBarrier(); return allLicenseFiles; }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static void StartLoadingLicenseInfo(bool forceReload) {
            // The task runs the non-forced CheckLoadLicenseInfo, so it still returns without
            // loading when the cached license is fresh.
            if (forceReload || task == null)
                task = Task.Run((Func<bool>)CheckLoadLicenseInfo);
        }

        /// <summary>
        /// Scans the nmssl folder under the lock and builds a combined license from every file
        /// found. The loaded collection is also returned as an object so the caller can store it.
        /// </summary>
        private static (NmsslLicense, object) DoLoadLicenseInfo(DateTime utcNow, bool forceReloadStoreLicense) {
            lock (objSync) {
                string appExeFolderPath  = PathUtils.Windows.SafeConcat(Path.GetDirectoryName(typeof(BakExLicensing).Assembly.Location),
                                  @"nmssl");
                var folderNmssl          = new PelretoFolderInfo(appExeFolderPath);
                var licenses             = NmsslLicenseLoader.LoadLicenses(folderNmssl);

                return (new NmsslLicense(utcNow, BakExAppBuild.AssemblyVersion, licenses), licenses);
            }
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal static bool CheckLoadLicenseInfo()
            => CheckLoadLicenseInfo(false);

        /// <summary>
        /// Returns false when the cache is kept and true after a load has been published.
        /// </summary>
        internal static bool CheckLoadLicenseInfo(bool forceReLoad) {
            Thread.MemoryBarrier();

            DateTime utcNow = DateTime.UtcNow;
            uint minutesUtcNow = Util.GetTotalMinutesUtcNow();
            var license1 = license;

            // The subtraction is unsigned. With minLastCheck 1000 and now 2500 the gap is 1500,
            // which is over 1440, so the license reloads. If the clock moves back, the gap wraps
            // to a huge value and also forces a reload.
            if (!forceReLoad && license1 != null && !license1.HasExpired(utcNow) && minutesUtcNow - minLastCheck <= 1440)
                return false;

            var (license2, licenses) = DoLoadLicenseInfo(utcNow, forceReLoad);

            // The barriers on each side keep the writes to the fields below from being reordered
            // with the load or with later reads.
            Thread.MemoryBarrier();
            license = license2;
            if (license2 is not null)
                lastNotNull = license2;
            // The cast turns the object returned by DoLoadLicenseInfo back into the read-only
            // array that AllLicenseFiles exposes.
            allLicenseFiles = (RoArr<NmsslLicense>)licenses;
            minLastCheck = minutesUtcNow;
            Thread.MemoryBarrier();

            return true;
        }

        #endregion public static methods
    }
}
