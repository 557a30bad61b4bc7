/*
 * Holds the state of one backup task execution and runs it on its own thread. The constructor
 * captures settings, the task, start time and id pair, the license, a lazy drive scan, progress
 * tracking, an optional log and a FlowController. Other threads call the Request methods to steer
 * the FlowController, and Status reads its flags. Run does the work through Actual_Run, which
 * fills a list of disposables. Run then builds a summary from log counts, the success and failure
 * counters, or the flow controller's exception count. Its finally blocks dispose the collected
 * objects, stop the log, mark the run stopped, signal the task manager and balance COM
 * initialization.
 */
using Pelreto.BackupExpert.Data;
using Pelreto.BackupExpert.Nmssl;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Threading;

namespace Pelreto.BackupExpert.TaskManagement
{
    /// <summary>
    /// Represents a task run.
    /// </summary>
    internal sealed partial class TaskRun
    {
        #region Consts

        private const string defaultArchiveFileName = "archive.zip";
        private const string defaultTempArchiveFilePrefix = "temp-archive-";
        private const string defaultEncryptedArchiveFileName = defaultArchiveFileName + ".bakex-encd";

        #endregion
        #region Constructor

        /// <summary>
        /// Constructor.
        /// </summary>
        internal TaskRun(Data.Settings _settings, BackupTask _bakTask, DateTimePair _start, bool _forceDtOnAll, ulong _startIdLo, ulong _startIdHi)
        {
            // Settings must be non-null because the log path, temp folder and error-detail switch
            // are all read from it.
            ShipAssert.TestCode(_settings != null, "AATS");
            // A run without a task must have a non-default start and both id halves equal to
            // ulong.MaxValue. A run with a task only needs the id pair to be not both zero.
            if (_bakTask == null)
                ShipAssert.TestCode(!_start.IsDefault && _startIdLo == ulong.MaxValue && _startIdHi == ulong.MaxValue, "AATR");
            else
                ShipAssert.TestCode(_startIdLo != 0 || _startIdHi != 0, "AATQ");
            // With no task, progress runs in non-accurate mode.
            bool accurateProg = _bakTask == null ? false : _bakTask.AccurateProgress;
            settings = _settings;
            BakTask = _bakTask;
            Start = _start;
            ForceDtOnAll = _forceDtOnAll;
            StartIdLo = _startIdLo;
            StartIdHi = _startIdHi;
            License = BakExLicensing.GetCurrent();
            Drives = DriveScanner.BuildLazyResult();
            Progress = new TaskProgress(accurateProg);
            // The log exists only when settings give a log path, so every later use of Log checks
            // for null.
            Log = settings.TaskRunLogPath != null ? new TaskRunLog() : null;
            // With no task, the retry timer gets 1000 and 5000. Otherwise it gets the task's
            // per-file and total keep-trying values.
            IoRetryTimer ioTimer = new IoRetryTimer(BakTask == null ? 1000U : BakTask.MsKeepTryingFile, BakTask == null ? 5000U : BakTask.MsKeepTryingTotal);
            isPaused = false;
            IsStopped = false;
            // The flow controller receives the retry timer and ExHandler as its exception
            // callback, so I/O retries and error decisions during the run go through it.
            flowCtrl = new FlowController(ioTimer, new Func<Exception, Exception, object, bool>(ExHandler));
            flowCtrl.Paused += FlowCtrl_Paused;
            flowCtrl.Resumed += FlowCtrl_Resumed;
            TempFolder = BakExApplication.GetAppTempFolderInfo(settings, true);
        }

        #endregion
        #region Members

        /// <summary>
        /// The parent thread
        /// </summary>
        private volatile Thread parentThread;

        /// <summary>
        /// True if stopped, false otherwise
        /// </summary>
        internal bool IsStopped { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] get => isStopped; [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] private set => isStopped = value; }

        /// <summary>
        /// BackupExpert license.
        /// </summary>
        internal readonly NmsslLicense License;

        /// <summary>
        /// The backup task
        /// </summary>
        internal readonly BackupTask BakTask;

        /// <summary>
        /// The log
        /// </summary>
        internal readonly TaskRunLog Log;

        /// <summary>
        /// The progress object
        /// </summary>
        internal readonly TaskProgress Progress;

        /// <summary>
        /// The backup start datetime
        /// </summary>
        internal readonly DateTimePair Start;

        /// <summary>
        /// The backup start db id (low)
        /// </summary>
        internal readonly ulong StartIdLo;

        /// <summary>
        /// The backup start db id (high)
        /// </summary>
        internal readonly ulong StartIdHi;

        /// <summary>
        /// True to force dt on all
        /// </summary>
        internal readonly bool ForceDtOnAll;

        /// <summary>
        /// True if warned, net
        /// </summary>
        private bool hasWarnedNet;

        /// <summary>
        /// True if paused, false otherwise
        /// </summary>
        private bool isPaused;

        /// <summary>
        /// True if stopped, false otherwise
        /// </summary>
        private bool isStopped;

        /// <summary>
        /// Count of successes
        /// </summary>
        private long countSuccess;

        /// <summary>
        /// Count of faileds
        /// </summary>
        private long countFailed;

        /// <summary>
        /// The scanned drives
        /// </summary>
        private readonly DriveScanner.LazyResult<DriveScanner.Result> Drives;

        /// <summary>
        /// The temporary folder
        /// </summary>
        private readonly PelretoFolderInfo TempFolder;

        /// <summary>
        /// The prev exception
        /// </summary>
        private volatile Exception exPrevLogged;

        /// <summary>
        /// The settings.
        /// </summary>
        private readonly Data.Settings settings;

        #endregion
        #region Properties

        /// <summary>
        /// Gets the status.
        /// </summary>
        internal TaskRunStatus Status
        {
            // The checks run in a fixed order. A stopped run reports NotRunning even if paused,
            // and the paused flag wins over pending requests. When both stop and pause are
            // requested, Stopping is reported.
            get
            {
                if (IsStopped)
                    return TaskRunStatus.NotRunning;

                if (isPaused)
                    return TaskRunStatus.Paused;

                FlowController.Flags flags = flowCtrl.CurrentFlags;
                if (flags.ShouldStop)
                    return TaskRunStatus.Stopping;

                if (flags.ShouldPause)
                    return TaskRunStatus.Pausing;

                return TaskRunStatus.Running;
            }
        }

        /// <summary>
        /// Flow controller.
        /// </summary>
        private readonly FlowController flowCtrl;

        /// <summary>
        /// Gets the parent thread
        /// </summary>
        internal Thread ParentThread { [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)] get => parentThread; set { ShipAssert.TestCode(parentThread == null && value != null, "AATP"); parentThread = value; } }

        #endregion
        #region Methods

        /// <summary>
        /// Request pause.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal void RequestPause()
        {
            // Only records the request in the flow controller. The worker reacts to it later, and
            // Status shows Pausing until then.
            flowCtrl.SetPause();
        }

        /// <summary>
        /// Request resume.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal void RequestResume()
        {
            flowCtrl.SetResume();
        }

        /// <summary>
        /// Request stop.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        internal void RequestStop()
        {
            // Only sets the stop flag. The run ends when the worker observes it, typically through
            // an abort exception handled in Run.
            flowCtrl.SetStop();
        }

        /// <summary>
        /// Builds the message ex.
        /// </summary>
        private static string BuildMsgEx(string strBaseResName, string strTaskName, double seconds, long lErrors, long lWarnings, long lFilesProcessed, long lFilesSkipped)
        {
            // Precision shrinks as duration grows. For example, 0.5 gives "0.500", 5.25 gives
            // "5.25", 42.7 gives "42.7" and 150 gives "150".
            string strFmt = "N0";
            if (seconds < 1)
                strFmt = "N3";
            else if (seconds < 10)
                strFmt = "N2";
            else if (seconds < 100)
                strFmt = "N1";

            StringBuilder sb = new StringBuilder(512);
            // The base resource is formatted with the task name and the seconds. Run passes "{0}"
            // as the name, so the result is still a format string and is later filled with
            // string.Format and the real task name.
            sb.AppendFormat(BakExApplication.GetLocStr(strBaseResName), strTaskName, seconds.ToString(strFmt, CultureInfo.CurrentUICulture));
            // Each count line is appended only when positive. The -1 that Run uses when there is
            // no log is therefore left out.
            if (lErrors > 0)
            {
                sb.Append("\r\n");
                sb.AppendFormat(BakExApplication.GetLocStr("TaskMgr_msgItemErrors"), lErrors.ToString("N0", CultureInfo.CurrentUICulture));
            }
            if (lWarnings > 0)
            {
                sb.Append("\r\n");
                sb.AppendFormat(BakExApplication.GetLocStr("TaskMgr_msgItemWarnings"), lWarnings.ToString("N0", CultureInfo.CurrentUICulture));
            }
            if (lFilesProcessed > 0)
            {
                sb.Append("\r\n");
                sb.AppendFormat(BakExApplication.GetLocStr("TaskMgr_msgItemFilesProcessed"), lFilesProcessed.ToString("N0", CultureInfo.CurrentUICulture));
            }
            if (lFilesSkipped > 0)
            {
                sb.Append("\r\n");
                sb.AppendFormat(BakExApplication.GetLocStr("TaskMgr_msgItemFilesSkipped"), lFilesSkipped.ToString("N0", CultureInfo.CurrentUICulture));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Thread procedure.
        /// </summary>
        internal void Run()
        {
            // Starts at 1 so that CoUninitialize runs only when CoInitializeEx actually returned 0
            // (S_OK). If the wrapper throws, baseHr stays 1 and nothing is uninitialized.
            int baseHr = 1;
            try
            {
                baseHr = Win32.CoInitializeExWrapper(Win32.COINIT.COINIT_MULTITHREADED);
                
                Thread.MemoryBarrier();
                // Elapsed time is taken from TickCount, which counts milliseconds.
                int tick = Environment.TickCount;


                // Actual_Run adds objects it opens to this list, and the finally below disposes
                // them after success, failure or early return.
                List<IDisposable> disposables = new List<IDisposable>(16);
                try
                {
                    // A disabled task only logs an error and returns. The finally still stops the
                    // log, sets IsStopped and signals the task manager.
                    if (!BakTask.Enabled)
                    {
                        TaskManager.AddLogEntry(new TaskMgrLogEntry(TaskMgrLogEntryType.Error, BakTask, BakExApplication.GetLocStr("TaskMgr_errTaskIsNotEnabled")), false);
                        return;
                    }

                    
                    if (Log != null)
                        Log.Start(settings, BakTask);

                    TaskManager.AddLogEntry(new TaskMgrLogEntry(TaskMgrLogEntryType.TaskStart, BakTask, BakExApplication.GetLocStr("TaskMgr_msgStarted")), false);
                    // The start toast is shown here only when the task's start setting says to
                    // show it always.
                    if (BakTask.NotifOnStart.WillShowToastAlways)
                        ShowTaskNotification(BakTask, null, true, true, null);

                    if (Log != null)
                        Log.AddResInfo("Log_msgTaskStarting");

                    Actual_Run(disposables);

                    // Without a log, both counts become -1. This suppresses their lines in the
                    // message and rules out the "Succeeded" wording.
                    long lErrorsCached = (Log != null) ? Log.ErrorCount : -1;
                    long lWarningsCached = (Log != null) ? Log.WarningCount : -1;

                    long lSuccessCached = countSuccess;
                    long lFailedsCached = countFailed;

                    // When the log reports no errors or there is no log, the flow controller's
                    // count of handled exceptions stands in for the error total.
                    if (lErrorsCached <= 0)
                    {
                        long lExceptionCount = flowCtrl.ExceptionCount;
                        if (lExceptionCount > 0)
                            lErrorsCached = lExceptionCount;
                    }

                    // For example, 2500 ticks gives 2.5 seconds, which is formatted with N2 as
                    // "2.50".
                    double secs = (Environment.TickCount - tick) * 0.001;
                    // "Succeeded" is chosen only when errors and warnings are both exactly zero.
                    // With no log, both are -1, so "Completed" is used.
                    string strMsg = BuildMsgEx(lErrorsCached == 0 && lWarningsCached == 0 ? "TaskMgr_msgSucceeded" : "TaskMgr_msgCompleted", "{0}",
                        secs, lErrorsCached, lWarningsCached, lSuccessCached, lFailedsCached);

                    // The formatted message is kept so the toast below can reuse it without
                    // formatting twice.
                    string cachedLogMessage = null;
                    if (Log != null)
                    {
                        cachedLogMessage = string.Format(strMsg, BakTask.Name);
                        Log.AddInfo(cachedLogMessage);
                    }
                    
                    TaskManager.AddLogEntry(new TaskMgrLogEntry(TaskMgrLogEntryType.TaskComplete, BakTask, strMsg), false);
                    // The finish notification decides whether to show from the run having ended
                    // plus whether warnings or errors occurred.
                    if (BakTask.NotifOnFinish.ShouldShowToast(true, lWarningsCached > 0, lErrorsCached > 0))
                    {
                        if (cachedLogMessage == null)
                            cachedLogMessage = string.Format(strMsg, BakTask.Name);

                        ShowTaskNotification(BakTask, cachedLogMessage, false, true, null);
                    }
                }
                catch (Exception ex)
                {
                    // Set before any logging, so Status reports NotRunning while the failure is
                    // being recorded.
                    IsStopped = true;
                    CheckLogException(ex);
                    // An abort exception is how a stop request ends the run. It is logged as a
                    // stop, not as a failure.
                    if (ex is PelretoTaskAbortException)
                    {
                        if (Log != null)
                            Log.AddResInfo("Log_msgTaskStopping");

                        TaskManager.AddLogEntry(new TaskMgrLogEntry(TaskMgrLogEntryType.TaskStop, BakTask, BakExApplication.GetLocStr("TaskMgr_msgStopped")), false);
                    }
                    else
                    {
                        // An AggregateException is logged as one error line per inner exception.
                        // Other exceptions get a short type-and-message line only when detailed
                        // error logging is off.
                        if (Log != null)
                        {
                            // Split the Aggregate Exception into Many
                            if (ex is AggregateException aggrEx && aggrEx.InnerExceptions != null && aggrEx.InnerExceptions.Count > 0)
                                foreach (Exception x in aggrEx.InnerExceptions)
                                    Log.AddError(x.GetType().Name + ": " + x.Message);
                            else if (!settings.LogDetailedErrorInfo)
                                Log.AddError(ex.GetType().Name + ": " + ex.Message);
                        }

                        // The counts are gathered in the same way as on the success path, so the
                        // failure summary uses the same fallbacks.
                        long lErrorsCached = (Log != null) ? Log.ErrorCount : -1;
                        long lWarningsCached = (Log != null) ? Log.WarningCount : -1;

                        long lSuccessCached = countSuccess;
                        long lFailedsCached = countFailed;

                        if (lErrorsCached <= 0)
                        {
                            long lExceptionCount = flowCtrl.ExceptionCount;
                            if (lExceptionCount > 0)
                                lErrorsCached = lExceptionCount;
                        }

                        double secs = (Environment.TickCount - tick) * 0.001;
                        string strMsg = BuildMsgEx("TaskMgr_msgFailed", "{0}",
                            secs, lErrorsCached, lWarningsCached, lSuccessCached, lFailedsCached);

                        // A failed run is recorded with the TaskStop entry type, using the
                        // "Failed" resource text.
                        TaskManager.AddLogEntry(new TaskMgrLogEntry(TaskMgrLogEntryType.TaskStop, BakTask, strMsg), false);
                        if (BakTask.NotifOnFinish.ShouldShowToast(true, lWarningsCached > 0, lErrorsCached > 0))
                        {
                            string strMessage = string.Format(strMsg, BakTask.Name);
                            // The failure toast also receives the exception itself, and its
                            // success argument is false.
                            ShowTaskNotification(BakTask, strMessage, false, false, ex);
                        }

                        // Util decides, possibly replacing ex, whether this exception must
                        // propagate. The bare throw rethrows the original, and both finally blocks
                        // still run.
                        if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                            throw;
                    }
                }
                finally
                {
                    // Each object is disposed in its own try, so an ordinary dispose failure is
                    // logged and the remaining objects are still disposed.
                    for (int i = 0; i < disposables.Count; ++i)
                    {
                        IDisposable disp = disposables[i];
                        try
                        {
                            Util.SafeDispose(ref disp);
                        }
                        catch (Exception ex)
                        {
                            if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                                throw;
                            CheckLogException(ex);
                        }
                    }
                    disposables.Clear();

                    if (Log != null)
                        Log.Stop();

                    // IsStopped is set before the task manager is signalled, so anyone reacting to
                    // the signal sees NotRunning.
                    IsStopped = true;
                    TaskManager.SignalTaskFinish();
                }
            }
            finally
            {
                // CoUninitialize is paired only with a successful initialization on this same
                // thread.
                if (baseHr == 0)
                    Win32.CoUninitialize();
            }
        }

        #endregion
    }
}
