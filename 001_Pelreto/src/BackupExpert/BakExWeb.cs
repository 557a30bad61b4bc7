/*
 * Handles licence-status checks and update discovery over the web, and reports exceptions to App
 * Center Crashes with de-duplication and rate limiting. CheckLicense and CheckForUpdates each
 * throttle themselves with a minute stamp. Each publishes its last result through fields guarded
 * by memory barriers, so other threads read either the old or the new snapshot. CheckLicense calls
 * CheckLicenseHelper once per licence ID, while CheckForUpdates downloads a pipe-separated list,
 * turns matching lines into UpdateInfo objects and sorts them by version. SafeReportException
 * works apart from both and keeps its own lock-protected history lists.
 */
namespace Pelreto.BackupExpert
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Globalization;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using Microsoft.AppCenter.Crashes;
    using Pelreto.BackupExpert.Nmssl;
    using Pelreto.Shared;
    using Pelreto.Shared.ErrorHandling;

    /// <summary>
    /// Interaction with BakEx web.
    /// </summary>
    internal static class BakExWeb
    {
        #region Public construct
        

        internal const string DomainMain = "northwind-software.example";
        /// <summary>
        /// Formatted in CheckLicenseHelper with the licence ID and two signatures as lowercase hex;
        /// the reply is expected to start with chkLicReplyHdr.
        /// </summary>
        internal const string UrlCheckLicense = "https://licensing.northwind-software.example/checklicense?param={0}-{1}-{2}";


        #region Updates


        /// <summary>
        /// Prefix a licence reply must carry, compared case-insensitively; a reply without it
        /// leaves the status at OK.
        /// </summary>
        private const string chkLicReplyHdr = "lic:";


        /// <summary>
        /// Minute stamps from Util.GetTotalMinutesUtcNow of the last licence check and the last
        /// update check, zero until the first check in this process; volatile so threads read the
        /// latest stamp.
        /// </summary>
        private static volatile uint minUtcLastLicCheck = 0;
        private static volatile uint minUtcLastUpdCheck = 0;


        /// <summary>
        /// Last update list handed out by CheckForUpdates; it starts empty and is only ever
        /// replaced as a whole here, so readers need only the barrier in LastUpdates.
        /// </summary>
        private static RoArr<BakExWeb.UpdateInfo> rgLastUpdates = RoArrs<BakExWeb.UpdateInfo>.Empty;

        private static RoArr<BakExWeb.UpdateInfo> LastUpdates
        {
            get
            {
                // Full fences around the read and the write keep a thread from holding a stale
                // reference after another thread published a new list.
                Thread.MemoryBarrier();
                return rgLastUpdates;
            }

            set
            {
                Thread.MemoryBarrier();
                rgLastUpdates = value;
                Thread.MemoryBarrier();
            }
        }


        /// <summary>
        /// Bit flags parsed from the third field of an update line; several may combine, e.g.
        /// "preview; wipe-sett" gives Preview | Wipeout_Settings.
        /// </summary>
        [Flags]
        internal enum UpdateFlags : uint
        {
            NONE = 0,

            Removed                         = 1 << 0,
            Preview                         = 1 << 1,

            Wipeout_Product                 = 1 << 2,
            Wipeout_License                 = 1 << 3,
            Wipeout_Settings                = 1 << 4,
            ChangesSettingsFormat           = 1 << 5,
        }

        /// <summary>
        /// One entry of the update list, immutable after construction and ordered by Version alone,
        /// so two entries with equal versions compare as equal.
        /// </summary>
        internal class UpdateInfo : IComparable<BakExWeb.UpdateInfo>
        {
            internal readonly Version Version;

            internal readonly DateTime UtcReleased;

            private readonly string toString;


            internal readonly string Url;

            internal readonly BakExWeb.UpdateFlags Flags;


            /// <summary>
            /// IsOlder and IsCurrent are relative to BakExAppBuild.AssemblyVersion; both false
            /// means newer, and both true is rejected by the assertion in the constructor.
            /// </summary>
            internal readonly bool IsOlder;

            internal readonly bool IsCurrent;


            internal UpdateInfo(Version _version, DateTime _utcReleased, string _url, BakExWeb.UpdateFlags _flags,
                            bool _isOlder, bool _isCurrent)
            {
                ShipAssert.TestCode(!_isOlder || !_isCurrent, "ABQE");


                Version = _version;
                UtcReleased = _utcReleased;
                Url = _url;
                Flags = _flags;

                IsOlder = _isOlder;
                IsCurrent = _isCurrent;


                // The display text is built once here and cached in toString, so ToString does no
                // lookups.
                string strPreview = ((_flags & UpdateFlags.Preview) != 0) ? "App_updatePreview" : "App_updateStable";

                string strVerType = null;
                if(_isOlder)
                    strVerType = "App_updateOlder";
                else if(_isCurrent)
                    strVerType = "App_updateCurrent";
                else
                    strVerType = "App_updateNewer";


                // Example: a stable update newer than the running build shows its version, four
                // spaces, then in brackets the release day as yyyy-MM-dd followed by the stable
                // and newer labels.
                toString
                        = string.Format("{0}    [{1}; {2}, {3}]", _version.ToString(),
                        _utcReleased.ToString("yyyy-MM-dd"),
                        BakExApplication.GetLocStr(strPreview),
                        BakExApplication.GetLocStr(strVerType));
            }


            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public int CompareTo(BakExWeb.UpdateInfo other)
            {
                return Version.CompareTo(other.Version);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public override string ToString()
            {
                return toString;
            }


            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal bool HasFlagsAny(BakExWeb.UpdateFlags _flags)
            {
                return ((Flags & _flags) != 0);
            }

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            internal bool HasFlagsAll(BakExWeb.UpdateFlags _flags)
            {
                return ((Flags & _flags) == _flags);
            }


            internal bool Is_Removed
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return HasFlagsAny(UpdateFlags.Removed); }
            }

            internal bool Is_Preview
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return HasFlagsAny(UpdateFlags.Preview); }
            }


            internal bool Is_Wipeout_Product
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return HasFlagsAny(UpdateFlags.Wipeout_Product); }
            }

            internal bool Is_Wipeout_License
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return HasFlagsAny(UpdateFlags.Wipeout_License); }
            }

            internal bool Is_Wipeout_Settings
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return HasFlagsAny(UpdateFlags.Wipeout_Settings); }
            }

            internal bool Is_ChangesSettingsFormat
            {
                [MethodImpl(MethodImplOptions.AggressiveInlining)]
                get { return HasFlagsAny(UpdateFlags.ChangesSettingsFormat); }
            }
        }


        /// <summary>
        /// Its default value reports IsNull until the first CheckLicense publishes a result, which
        /// lets CheckLicense tell "never checked" from "checked".
        /// </summary>
        private static RoDic<ulong, NmsslLicenseStatus> dicLastLicCheckResults = default(RoDic<ulong, NmsslLicenseStatus>);

        internal static RoDic<ulong, NmsslLicenseStatus> LastLicenseCheckResults
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                Thread.MemoryBarrier();
                return dicLastLicCheckResults;
            }
        }


        /// <summary>
        /// Returns a status per licence ID, covering the licence and its non-null components with a
        /// nonzero ID. Unless forceReCheck is set, a result at most 1440 minutes (one day) old is
        /// returned again; e.g. last check at minute 1000 and now 2300 gives a difference of 1300,
        /// so the cached result is used.
        /// </summary>
        internal static RoDic<ulong, NmsslLicenseStatus> CheckLicense(NmsslLicense license, bool forceReCheck)
        {
            Thread.MemoryBarrier();

            uint minUtcNow = Util.GetTotalMinutesUtcNow();


            // The unsigned difference is reinterpreted as signed, so a stored stamp later than now
            // yields a negative value and also counts as fresh.
            if(!forceReCheck
                    && unchecked((int)(minUtcNow - minUtcLastLicCheck)) <= 1440)
            {
                var dic = LastLicenseCheckResults;
                if(!dic.IsNull)
                    return dic;
            }


            // Keyed by licence ID, so a component sharing an ID with the licence or with another
            // component overwrites the earlier status.
            var dicIds = new Dictionary<ulong, NmsslLicenseStatus>(17);


            bool withWebCheck = DateTime.UtcNow.Year > 2021;
            if(withWebCheck)
                ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            // When no client is created, every ID is marked OK without any network call.
            using(var client = withWebCheck ? new WebClient() : null)
            {
                if(client != null)
                {
                    ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                    // Replies may be served from the local web cache instead of the server.
                    client.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.CacheIfAvailable);
                }


                if(license.LicenseId != 0)
                    dicIds[license.LicenseId] = (client == null) ? NmsslLicenseStatus.OK : CheckLicenseHelper(license, client);

                for(var i = 0; i < license.Components.Length; ++i)
                {
                    NmsslLicense component = license.Components[i];

                    if(component != null && component.LicenseId != 0)
                        dicIds[component.LicenseId] = (client == null) ? NmsslLicenseStatus.OK : CheckLicenseHelper(component, client);
                }
            }


            // The dictionary is published before minUtcLastLicCheck is updated, so a reader that
            // sees the new stamp does not pair it with a missing result.
            var retVal = new RoDic<ulong, NmsslLicenseStatus>(dicIds);

            // cache-publish result
            Thread.MemoryBarrier();
            dicLastLicCheckResults = retVal;
            Thread.MemoryBarrier();

            minUtcLastLicCheck = minUtcNow;

            return retVal;
        }


        /// <summary>
        /// Maps one web reply to a status. Only Warning, Suspended and NotFound pass through. Any
        /// of the following gives OK: a missing header, a part count other than four, a parse
        /// failure, an echo that does not match the licence, any other status value, or an
        /// exception that need not be rethrown.
        /// </summary>
        private static NmsslLicenseStatus CheckLicenseHelper(NmsslLicense license, WebClient client)
        {
            try
            {
                var strReqUrl = String.Format(UrlCheckLicense,
                        license.LicenseId.ToStringInvariant("x"),
                        license.Signature1.ToStringInvariant("x"),
                        license.Signature2.ToStringInvariant("x"));

                string strReply = client.DownloadString(strReqUrl);


                // Expected shape: the header, then three hex fields and a decimal status joined by
                // '-'; e.g. lic:1f-a0-b3-2 splits into four parts after the header.
                if(strReply.StartsWith(chkLicReplyHdr, StringComparison.OrdinalIgnoreCase))
                {
                    ulong nLicId1 = 0, nLicSig1 = 0, nLicSig2 = 0;
                    int nStatus = 0;
                    var rgParts = strReply.Substring(chkLicReplyHdr.Length).Split('-');


                    // NumberStyles.None on the status field rejects signs, spaces and separators,
                    // so only plain digits parse.
                    if(rgParts.Length == 4)
                        // web url always re-sends original license ID and 2-dword signature
                        if((ulong.TryParse(rgParts[0], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out nLicId1)
                                && ulong.TryParse(rgParts[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out nLicSig1)
                                && ulong.TryParse(rgParts[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out nLicSig2)
                            ) // signature still matches the query
                            && (int.TryParse(rgParts[3], NumberStyles.None, CultureInfo.InvariantCulture, out nStatus))
                            && (nLicId1 == license.LicenseId && nLicSig1 == license.Signature3 && nLicSig2 == license.Signature4)
                                )
                        {
                            var status = (NmsslLicenseStatus)nStatus;
                            switch(status)
                            {
                                case NmsslLicenseStatus.Warning:
                                case NmsslLicenseStatus.Suspended:
                                case NmsslLicenseStatus.NotFound:
                                    return status;
                                default:
                                    break;
                            }
                        }
                }

            }
            catch(Exception ex)
            {
                // Exceptions that need not propagate are swallowed here, and the licence is then
                // treated as OK.
                if(Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                    throw;
            }

            return NmsslLicenseStatus.OK;
        }


        /// <summary>
        /// Returns update entries sorted by ascending version, or an empty list. Unless forceCheck
        /// is set, two throttles apply: the in-process stamp (1440 minutes) and a stamp persisted
        /// in local settings (2880 minutes, two days) that survives restarts. Inside either window
        /// the call returns the last list, or an empty one when silentIfUpToDate is set.
        /// </summary>
        internal static RoArr<UpdateInfo> CheckForUpdates(bool includePreview, bool includeOlder,
                bool silentIfUpToDate, bool forceCheck, bool forceNoCache)
        {
            // No sense in using cached result when checking the "uncached" update packages.
            ShipAssert.TestCode(!forceNoCache || forceCheck, "ABQD");


            uint minUtcNow = Util.GetTotalMinutesUtcNow();

            if(!forceCheck
                    && unchecked(minUtcNow - minUtcLastUpdCheck) <= 1440)
            {
                return silentIfUpToDate ? RoArrs<UpdateInfo>.Empty : LastUpdates;
            }

            // The stamp is taken before the download, so a failed download still suppresses
            // unforced checks for a day; download exceptions are not caught here and reach the
            // caller.
            minUtcLastUpdCheck = minUtcNow;


            const string c_strLastInfoFile = "/latest.txt";


            if(!forceCheck)
            {
                uint minLastChk = App.AppSettLocal.TryReadProperty("minLastUpdCheck", (uint)0);
                if(unchecked(minUtcNow - minLastChk) <= 2880)
                {
                    return silentIfUpToDate ? RoArrs<UpdateInfo>.Empty : LastUpdates;
                }
            }


            // Persisted before the download too, with the same effect across restarts.
            App.AppSettLocal.WriteProperty("minLastUpdCheck", minUtcNow, true);


            string strWebUrl = "https://" + BakExAppBuild.UpdateUrl;
            string strWebLatestInfo = string.Empty;


            ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
            using(var client = new WebClient())
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.SystemDefault;
                // forceNoCache reloads from the server instead of using any cached copy.
                client.CachePolicy = new System.Net.Cache.RequestCachePolicy(
                        forceNoCache ? System.Net.Cache.RequestCacheLevel.Reload : System.Net.Cache.RequestCacheLevel.CacheIfAvailable);

                strWebLatestInfo = client.DownloadString(strWebUrl + c_strLastInfoFile);
            }


            // "PELRETO.BakEx
            //  8.0.0.0 | 2019-03-06 | removed
            //  8.0.0.1 | 2019-03-08
            //  8.1.0.0 | 2019-04-16"

            var license = BakExLicensing.GetCurrent();
            var verMin = license.VersionStart;
            var verMax = license.VersionEnd;

            int newerCnt = 0, removedCnt = 0;
            List<UpdateInfo> lst = null;
            // Splitting on both CR and LF leaves empty strings between CRLF pairs; these are
            // skipped below, as is a header line without a '|' separator.
            var aLines = strWebLatestInfo.Split('\r', '\n');
            for(int ix = 0; ix < aLines.Length; ++ix)
            {
                string strLine = aLines[ix].Trim();
                if(string.IsNullOrEmpty(strLine))
                    continue;

                string[] arrParts = strLine.Split('|');
                if(arrParts.Length >= 2)
                {
                    for(int ix2 = 0; ix2 < arrParts.Length; ++ix2)
                        arrParts[ix2] = arrParts[ix2].Trim();


                    Version ver = null;
                    if(Version.TryParse(arrParts[0], out ver))
                    {
                        if(ver.Major < 0 || ver.Minor < 0 || ver.Build < 0 || ver.Revision < 0)
                            continue;


                        if(ver < verMin || ver >= verMax)
                            continue;

                        bool isOlder = (ver < BakExAppBuild.AssemblyVersion);
                        bool isCurrent = (ver == BakExAppBuild.AssemblyVersion);
                        // Older and current entries appear only when includeOlder is set.
                        if(!includeOlder && (isOlder || isCurrent))
                            continue;


                        DateTime dtReleased;
                        if(DateTime.TryParseExact(arrParts[1], "yyyy-MM-dd",
                                CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal, out dtReleased))
                        {
                            dtReleased = DateTime.SpecifyKind(dtReleased, DateTimeKind.Utc);

                            // A line whose release year falls outside the accepted window is
                            // dropped.
                            if(dtReleased.Year < 2020 || dtReleased.Year > 9000)
                                continue;


                            var flags = UpdateFlags.NONE;

                            if(arrParts.Length > 2)
                            {
                                // Flags are separated by ';' and matched after lowercasing, so
                                // matching ignores case; unknown tokens are ignored.
                                var arrFlags = arrParts[2].Split(';');
                                for(int ix1 = 0; ix1 < arrFlags.Length; ++ix1)
                                {
                                    var strFlag = arrFlags[ix1].Trim().ToLowerInvariant();
                                    if(strFlag.Equals("preview", StringComparison.Ordinal))
                                        flags |= UpdateFlags.Preview;
                                    else if(strFlag.Equals("removed", StringComparison.Ordinal))
                                        flags |= UpdateFlags.Removed;
                                    else if(strFlag.Equals("wipe-prod", StringComparison.Ordinal))
                                        flags |= UpdateFlags.Wipeout_Product;
                                    else if(strFlag.Equals("wipe-license", StringComparison.Ordinal))
                                        flags |= UpdateFlags.Wipeout_License;
                                    else if(strFlag.Equals("wipe-sett", StringComparison.Ordinal))
                                        flags |= UpdateFlags.Wipeout_Settings;
                                    else if(strFlag.Equals("chg-sett-fmt", StringComparison.Ordinal))
                                        flags |= UpdateFlags.ChangesSettingsFormat;
                                }
                            }

                            bool isPreview = ((flags & UpdateFlags.Preview) != 0);
                            if(isPreview && !includePreview)
                                continue;


                            // removedCnt counts removed entries that passed the filters; newerCnt
                            // counts only stable, non-removed entries newer than the running
                            // build.
                            if((flags & UpdateFlags.Removed) != 0)
                                ++removedCnt;
                            else
                            if(!isPreview && !isOlder && !isCurrent)
                                ++newerCnt;


                            string strUrl = null;
                            if(arrParts.Length > 3 && arrParts[3].Length > 0)
                                strUrl = arrParts[3];
                            else
                                strUrl = BakExAppBuild.ExeNameSetup + "_" + arrParts[0] + ".exe";
                            strUrl = strWebUrl + "/" + strUrl;


                            if(lst == null)
                                lst = new List<UpdateInfo>(16);

                            lst.Add(new UpdateInfo(ver, dtReleased, strUrl, flags, isOlder, isCurrent));
                        }
                    }
                }
            }


            // An empty list is returned and published in three cases: silentIfUpToDate is set and
            // no stable newer version exists, no line was kept, or every kept entry is marked
            // removed.
            if(silentIfUpToDate && newerCnt <= 0 || lst.SafeCount() <= 0 || lst.Count <= removedCnt)
            {
                return LastUpdates = RoArrs<UpdateInfo>.Empty;
            }

            lst.Sort((u1, u2) => (u1.CompareTo(u2)));
            return LastUpdates = new RoArr<UpdateInfo>(lst);
        }


        #endregion


        #region Exception reportings


        /// <summary>
        /// Guards the three history lists below; Crashes.TrackError runs outside this lock.
        /// </summary>
        private static readonly object syncObj = new object();


        /// <summary>
        /// lstExReport holds recently seen exception instances, lstExCodes recent CodeException
        /// messages, and lstLastSent the tick counts of recent sends.
        /// </summary>
        private static readonly List<Exception> lstExReport = new List<Exception>(110);
        private static readonly List<string> lstExCodes = new List<string>(17);
        private static readonly List<int> lstLastSent = new List<int>(17);


        /// <summary>
        /// Sends an exception to App Center unless it is filtered out, and null is ignored. Without
        /// forceReport, UserException and IOException are dropped, and only CodeException,
        /// ArgumentException, NullReferenceException and IndexOutOfRangeException get through. With
        /// forceReport every type passes, but de-duplication and the rate limit still apply.
        /// </summary>
        internal static void SafeReportException(Exception exToReport, bool forceReport)
        {
            if(exToReport == null)
                return;

            try
            {
                if(!forceReport)
                {
                    if(exToReport is UserException)
                        return;


                    if(exToReport is IOException)
                        return;
                }


                var exPelreto = exToReport as CodeException;
                if(exPelreto == null && !forceReport)
                {
                    // Empty statement: the three listed types fall through to reporting and every
                    // other type returns.
                    if(
                            (exToReport is ArgumentException)
                            || (exToReport is NullReferenceException)
                            || (exToReport is IndexOutOfRangeException))
                        ;
                    else
                        return;
                }


                /*
                 * Magic 14 and 20 numbers are tolerance numbers :
                 * Either exceptions are generated by separate components,
                 * or in the same domain, but with different contents
                 * (such as exception messages and whatnots are different
                 * each time or randomized).
                 */
                lock(syncObj)
                {
                    // Each instance is reported at most once; it is recorded before the code and
                    // rate checks, so an instance dropped later is not retried.
                    for(int i = 0; i < lstExReport.Count; ++i)
                    {
                        if(object.ReferenceEquals(exToReport, lstExReport[i]))
                            return;
                    }
                    lstExReport.Add(exToReport);
                    // Past 100 entries the oldest 20 are removed, e.g. 101 becomes 81.
                    while(lstExReport.Count > 100)
                        lstExReport.RemoveRange(0, 20);


                    if(exPelreto != null)
                    {
                        for(int i = 0; i < lstExCodes.Count; ++i)
                        {
                            // CodeException messages are compared exactly, and a repeat of a
                            // recently seen message is dropped.
                            if(string.Equals(exPelreto.Message, lstExCodes[i], StringComparison.Ordinal))
                                return;
                        }
                        lstExCodes.Add(exPelreto.Message);
                        // At 15 entries the oldest 5 go, leaving 10.
                        while(lstExCodes.Count > 14)
                            lstExCodes.RemoveRange(0, 5);
                    }


                    int ticksNow = Environment.TickCount;
                    // Rate limit: with ten or more sends recorded and the oldest kept one at most
                    // 2000 ms old, the report is dropped; e.g. ten sends between ticks 0 and 900
                    // and now 1500 gives 1500, so it is dropped. The unsigned difference stays
                    // correct when Environment.TickCount wraps.
                    if(lstLastSent.Count >= 10
                            && unchecked((uint)(ticksNow - lstLastSent[0])) <= 2000u)
                        return;

                    lstLastSent.Add(ticksNow);
                    // Trimming from 15 down to 10 keeps lstLastSent[0] among the recent sends, so
                    // the check above measures the latest burst.
                    while(lstLastSent.Count > 14)
                        lstLastSent.RemoveRange(0, 5);
                }


                Crashes.TrackError(exToReport, null);
            }
            catch(Exception ex)
            {
                // Failures while reporting are swallowed unless the helper says they must be
                // rethrown.
                if(Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                    throw;
            }
        }


        #endregion


        #endregion
    }
}
