/*
 * Tracks whether the user has rated the app and, on request, opens the Windows Store review page
 * for it. Both public methods read two roaming settings under a named mutex: a rated flag, and the
 * last ask time as whole UTC minutes counted from DateTime tick zero. HasTheAppBeenRated caches
 * its answer in static fields for fifteen minutes. CheckAndShowRatingsDialogAsync reads the same
 * settings, may ask the user, launches the store and then writes both settings back. Settings
 * errors are swallowed unless the interpreted exception must be rethrown, and a read failure
 * leaves the "never asked" defaults in place.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Pelreto.BackupExpert;
using Pelreto.BackupExpert.Nmssl;
using Pelreto.Shared.ErrorHandling;

namespace Pelreto.Shared
{
    internal static class Ratings
    {
        private const string propName_HasRated = "hasRated", propName_LastAsk = "lastRatingAsk";
        /// <summary>
        /// Created lazily on first use and then shared by every caller; volatile so that an
        /// instance published by one thread is seen by the others.
        /// </summary>
        private static volatile Mutex mtxRoamingSettings;

        #region LockRoamingSettingsMutex
        /// <summary>
        /// A thread that loses the race to publish a new mutex disposes its own instance and uses
        /// the one already stored. The method returns null if creating the mutex failed or if it
        /// could not be owned within 10 seconds.
        /// </summary>
        private static Mutex LockRoamingSettingsMutex()
        {
            var mtx = mtxRoamingSettings;
            if (mtx == null)
            {
                try
                {
                    // The "Local\\" prefix scopes the kernel object to the current session.
                    mtx = new Mutex(false, "Local\\MTX55D000CF43DB451B8D228003D8652441" + UiUtil.GetPackageUniqueSuffixForKernelObjects());
                    Mutex mtxExch;
                    if ((mtxExch = mtxRoamingSettings) == null)
                    {
                        mtxRoamingSettings = mtx;
                    }
                    else
                    {
                        Util.VerySafeDispose(ref mtx);
                        mtx = mtxExch;
                    }
                }
                catch (Exception exc) when (!Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
                {
                    mtx = null;
                }
            }
            if (mtx == null || !mtx.WaitOne(10000)) return null;
            return mtx;
        }
        #endregion

        /// <summary>
        /// msLastRatingCheck holds the TickCount of the last settings read, with 0 meaning no read
        /// yet; lastRatingTime holds the cached ask time in minutes, rebuilt with TicksPerMinute.
        /// </summary>
        private static uint msLastRatingCheck, lastRatingTime;
        private static bool askedAlready, lastRatingValue;

        #region HasTheAppBeenRated
        internal static KeyValuePair<bool, DateTime> HasTheAppBeenRated()
        {
            var msLast = Volatile.Read(ref msLastRatingCheck);
            var nowMs = (uint)Environment.TickCount;
            // Returns the cached values if the last read was at most 15 minutes (900000 ms) ago.
            // The unsigned subtraction survives TickCount wraparound: msLast = 4294967000 and
            // nowMs = 704 give 1000 ms.
            if (15*60000 >= unchecked(nowMs-msLast) && msLast > 0) return new KeyValuePair<bool, DateTime>(Volatile.Read(ref lastRatingValue), new DateTime((long)Volatile.Read(ref lastRatingTime) * TimeSpan.TicksPerMinute, DateTimeKind.Utc));
            Mutex mtx = null;
            try
            {
                mtx = LockRoamingSettingsMutex();
                var appSett = App.AppSettRoaming;
                var hasRated = appSett.TryReadProperty<bool>(propName_HasRated, false);
                var lastAskMin = appSett.TryReadProperty<uint>(propName_LastAsk, 0);
                // A zero ask time counts as no record and falls through to the defaults below.
                if (lastAskMin != 0)
                {
                    Volatile.Write(ref lastRatingValue, hasRated);
                    Volatile.Write(ref lastRatingTime, lastAskMin);
                    Volatile.Write(ref msLastRatingCheck, nowMs);
                    return new KeyValuePair<bool, DateTime>(hasRated, new DateTime((long)lastAskMin * TimeSpan.TicksPerMinute, DateTimeKind.Utc));
                }
            }
            catch (Exception exc) when (!Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
            {
            }
            finally
            {
                Util.SafeReleaseMutex(ref mtx);
            }
            // The default result is cached as well, so a missing record is not read again for 15
            // minutes.
            Volatile.Write(ref lastRatingValue, false);
            Volatile.Write(ref lastRatingTime, Util.GetTotalMinutes(DateTime.MinValue));
            Volatile.Write(ref msLastRatingCheck, nowMs);
            return new KeyValuePair<bool, DateTime>(false, DateTime.MinValue);
        }
        #endregion

        #region CheckAndShowRatingsDialogAsync
        /// <summary>
        /// Returns true only when the store page was launched. With askFirst, the flow runs at most
        /// once per process, because askedAlready is set before any check.
        /// </summary>
        internal static async Task<bool> CheckAndShowRatingsDialogAsync(bool askFirst, Window owner, TimeSpan tsMinAskInterval, string askFirstContent, string thankYouContent, string thankYouTitle)
        {
            if (askFirst)
            {
                if (askedAlready) return false;
                askedAlready = true;
                if (HasTheAppBeenRated().Key) return false;
                if (tsMinAskInterval <= TimeSpan.Zero) { DebugAssert.TestCode(false, "ACEU"); return false; }
            }
            var wasAskedBefore = new KeyValuePair<bool, DateTime>(false, DateTime.MinValue);
            Mutex mtx = null;
            try
            {
                bool hasRated;
                uint lastAskMin;
                mtx = LockRoamingSettingsMutex();
                var appSett = App.AppSettRoaming;
                hasRated = appSett.TryReadProperty<bool>(propName_HasRated, false);
                lastAskMin = appSett.TryReadProperty<uint>(propName_LastAsk, 0);
                if (lastAskMin != 0) wasAskedBefore = new KeyValuePair<bool, DateTime>(hasRated, new DateTime((long)lastAskMin * TimeSpan.TicksPerMinute, DateTimeKind.Utc));
            }
            catch (Exception exc) when (!Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
            {
                wasAskedBefore = new KeyValuePair<bool, DateTime>(false, DateTime.MinValue);
            }
            finally
            {
                Util.SafeReleaseMutex(ref mtx);
            }
            // With a positive interval, a stored rated flag stops the flow, and so does an ask
            // newer than the interval: a 30-day interval with a last ask 10 days ago returns
            // false. With no record, Value is MinValue and the age check passes.
            if (tsMinAskInterval > TimeSpan.Zero && (wasAskedBefore.Key || DateTime.UtcNow - wasAskedBefore.Value < tsMinAskInterval)) return false;
            if (askFirst)
            {
                askedAlready = true;
                // If the user declines, the flow ends without writing any settings.
                if (!UiUtil.MsgBoxYesNo(owner, askFirstContent, "SoldaVex Server")) return false;
            }
            var storeOpened = false;
            var lic = BakExLicensing.GetCurrent();
            // True when there is no license (the year defaults to 2000) or when the license stop
            // year is before 2900; the flag chooses the store product id.
            bool isUltimateEd = ((lic?.UtcStop.Year) ?? 2000) < 2900;
            try
            {
                var startInfo = new ProcessStartInfo();
                startInfo.FileName = "ms-windows-store://review/?ProductId=" + BakExAppBuild.GetStoreProductId(isUltimateEd);
                startInfo.UseShellExecute = true;
                startInfo.Verb = "open";
                Process.Start(startInfo)?.Dispose();
                storeOpened = true;
            }
            catch (Exception exc) when (!Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
            {
            }
            try
            {
                mtx = LockRoamingSettingsMutex();
                var appSett = App.AppSettRoaming;
                // Records whether the store opened, and stamps the current minute either way,
                // which restarts the interval.
                appSett.WriteProperty<bool>(propName_HasRated, storeOpened, false);
                appSett.WriteProperty<uint>(propName_LastAsk, Util.GetTotalMinutesUtcNow(), true);
            }
            catch (Exception exc) when (!Util.DoesInterpretedExceptionHaveToBeReThrown(ref exc))
            {
            }
            finally
            {
                Util.SafeReleaseMutex(ref mtx);
            }
            if (storeOpened) UiUtil.MsgBoxOk(owner, thankYouContent, thankYouTitle);
            return storeOpened;
        }
        #endregion
    }
}
