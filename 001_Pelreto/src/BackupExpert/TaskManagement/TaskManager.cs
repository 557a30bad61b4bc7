/*
 * Runs backup task runs on their own threads, starts them on schedule from a background timing
 * thread, and writes a text log in which each line carries a hash. Start loads the saved state
 * and, if the license has the timing permission, starts the timing thread. Stop asks every run and
 * that thread to end, saves the state and closes the log. The run list, the id map and the
 * start-request queue are changed only under syncTasks, and log writes go through syncLog. Most
 * task calls refuse work while stopping or when no timing thread exists. taskChangeMarker is
 * bumped whenever runs or their states change.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using System.Reflection;
using Pelreto.Shared;
using Pelreto.BackupExpert.Data;
using Pelreto.Shared.ErrorHandling;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Pelreto.Shared.FileSystem;
using System.Text;
using Pelreto.Shared.Streaming;
using Pelreto.Shared.Threading;
using Pelreto.BackupExpert.Nmssl;
using Pelreto.BackupExpert.SettingsProviders;

namespace Pelreto.BackupExpert.TaskManagement
{
  /// <summary>
  /// All state is static and shared across threads, so every member works on the one set of
  /// collections, flags and log writer.
  /// </summary>
  internal static class TaskManager
  {
    #region Misc ...

    /// <summary>
    /// Key of the local-settings property that stores, packed into a ulong, the UTC time the last
    /// old-log deletion started; CheckDeleteOldLogs reads it and DoDeleteOldLogs writes it.
    /// </summary>
    private const string propName_LastLogDel= "lastLogDeletion";

    #endregion Misc.

    #region Locks & Statics ...

    /// <summary>
    /// Every started run paired with its thread, in start order; it holds the same pairs as
    /// dicTasks, and both are changed only under syncTasks so they stay in step.
    /// </summary>
    private static readonly List<TaskPair> lstTasks= new List<TaskPair>(1027);
    /// <summary>
    /// The same pairs keyed by BackupTask InternalId, so at most one run per task is tracked;
    /// dicTasks.Add in StartTask would throw on a second live entry for one id.
    /// </summary>
    private static readonly Dictionary<ulong, TaskPair> dicTasks= new Dictionary<ulong, TaskPair>(1027);
    /// <summary>
    /// Start requests waiting for an earlier run of the same task to end;
    /// CheckAndStartScheduledTasks drains it.
    /// </summary>
    private static readonly List<TaskStartRequest> lstStartRequests= new List<TaskStartRequest>(512);
    private static volatile object syncTasks= new object();
    /// <summary>
    /// Makes Start and Stop exclude each other, so one caller at a time creates or tears down the
    /// timing thread and the stop event.
    /// </summary>
    private static volatile MtCriticalSection mtcsThread= new MtCriticalSection(null);
    private static volatile Thread thread;
    /// <summary>
    /// Saved per-task last-check and last-run times used by the timing thread; LoadTaskManagerState
    /// fills it in Start, and Stop saves it when dirty.
    /// </summary>
    private static volatile TaskManagerState taskMgrState= new TaskManagerState();
    /// <summary>
    /// Manual-reset event that Stop sets to wake the timing thread from its 2-second waits; it
    /// exists only while that thread is meant to run.
    /// </summary>
    private static volatile EventWaitHandle eventStop;
    internal static volatile EventWaitHandle eventTaskFinish;
    /// <summary>
    /// Count of timing-loop passes that found settings; the loop times its periodic work from this
    /// count.
    /// </summary>
    private static volatile uint threadIter;
    private static volatile bool stopThread= false;
    private static volatile bool stopping= false;
    private static volatile bool checkingScheduledTasks= false;
    /// <summary>
    /// A counter, not a flag: the caller that raises it from 0 to 1 opens the log file, and the
    /// others wait or return.
    /// </summary>
    private static volatile int inUpdateLogFileName= 0;
    private static SettingsProvider settingsProvider;

    /// <summary>
    /// Together a 128-bit counter stamped on each TaskRun; StopTask can use the pair to stop only
    /// one specific run.
    /// </summary>
    private static ulong ulStartIdLo= 0UL, ulStartIdHi= 0UL;
    /// <summary>
    /// Bumped on each change to runs or their states; a reader compares it with the value it saw
    /// last to know a refresh is due.
    /// </summary>
    private static long taskChangeMarker= 0U;

    #region Logger related ...

    /// <summary>
    /// Reused line buffer; it is touched only inside syncLog, which lets one buffer serve every
    /// writer.
    /// </summary>
    private static readonly StringBuilder strbLog= new StringBuilder(512);
    private static volatile StreamWriter swLog;
    private static volatile object syncLog= new object();
    /// <summary>
    /// Tick count when the current log file was opened; AddLogEntry starts a new file once 24 hours
    /// have passed.
    /// </summary>
    private static volatile uint msLogStart;
    /// <summary>
    /// Tick count of the last CheckDeleteOldLogs pass that got past its one-hour throttle.
    /// </summary>
    private static volatile uint msLastLogDelCheck;
    /// <summary>
    /// Lines written so far; every 16th write triggers a flush.
    /// </summary>
    private static uint logCounter= 0U;

    /// <summary>
    /// Interlocked counter so that only one background deletion runs at a time.
    /// </summary>
    private static int deletingOldLogs= 0;
    /// <summary>
    /// Last exception written to the log, so one instance reported from several catch blocks is
    /// logged once.
    /// </summary>
    private static volatile Exception exPrevLogged;

    #endregion Logger related ...

    #endregion Locks & Statics ...

    #region Ctor ...


    static TaskManager()
    {
      Thread.MemoryBarrier();
      // Created here rather than in Start, so SignalTaskFinish works even before Start. Auto-reset
      // means each Set releases one waiting thread and then clears.
      eventTaskFinish= new EventWaitHandle(false, EventResetMode.AutoReset);
      Thread.MemoryBarrier();
    }

    #endregion Ctor.

    #region API for App.cs initialization ...

    /// <summary>
    /// True only while a timing thread object exists. Start creates it only with the HasTiming
    /// permission, so without it every task call that checks IsRunning refuses work.
    /// </summary>
    internal static bool IsRunning
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return thread != null; }
    }

    internal static SettingsProvider SettingsProvider
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return Volatile.Read(ref settingsProvider); }
    }

    internal static unsafe uint ThreadIter
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return threadIter; }
    }

    /// <summary>
    /// Interlocked.Read gives an untorn 64-bit read even in a 32-bit process; the signed counter is
    /// reinterpreted as ulong, so it wraps instead of turning negative.
    /// </summary>
    internal static unsafe ulong TaskChangeMarker
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return unchecked((ulong) Interlocked.Read(ref taskChangeMarker)); }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void IncrementTaskChangeMarker()
    {
      Interlocked.Increment(ref taskChangeMarker);
    }

    internal static unsafe bool HasLog
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return swLog != null; }
    }

    /// <summary>
    /// Writes the assembly path and its four-part version as two manager entries; forceNoUpdate is
    /// false, so these lines never start a new log file.
    /// </summary>
    internal static unsafe void LogAssemblyInfo()
    {
      if (swLog != null)
      {
        Assembly asm = typeof (TaskManager).Assembly;
        AddLogEntry(new TaskMgrLogEntry(TaskMgrLogEntryType.TaskManager, null, asm.Location), false);
        AddLogEntry(new TaskMgrLogEntry(TaskMgrLogEntryType.TaskManager, null, asm.GetName().Version.ToString(4)), false);
      }
    }

    /// <summary>
    /// Order matters: the settings provider must be set before the log folder can be found, and the
    /// saved state must be loaded before the timing thread reads it.
    /// </summary>
    internal static void Start(SettingsProvider _settingsProvider)
    {
      settingsProvider= _settingsProvider;

      // Network client data is loaded outside the critical section, so it is loaded even when a
      // live timing thread makes this call return early.
      NetworkClientsObserver.LoadLatestData();
      NetworkClientsObserver.FilterOutOldClients();

      MtCriticalSection.Helper helper= default(MtCriticalSection.Helper);
      try
      {
        mtcsThread.Enter(ref helper);

        // A live thread means Start already ran; a dead one is dropped so a new one can be
        // created.
        if (thread != null)
        {
          if (thread.IsAlive)
            return;

          thread= null;
        }

        // Old-log deletion is checked before the new log file is opened; the check throttles
        // itself to once an hour.
        CheckDeleteOldLogs();
        if (swLog == null)
          UpdateLogFileName();
        if (swLog != null)
        {
          LogAssemblyInfo();
          AddLogEntry(new TaskMgrLogEntry(TaskMgrLogEntryType.TaskManager, null, BakExApplication.GetLocStr("TaskMgr_msgTaskMgrAppStarted")), false);
          AddLogEntry(new TaskMgrLogEntry(TaskMgrLogEntryType.TaskManager, null, BakExApplication.GetLocStr("TaskMgr_msgTaskMgrLogStarted")), false);
        }

        // The flags are reset here so that, after a Stop, a new Start lets task calls work again.
        stopThread= false;
        stopping=   false;

        Thread tOld= thread;
        if (tOld != null)
        {
          try
          {
            tOld.Interrupt();
          }
          catch(Exception ex)
          {
            if (swLog != null)
              CheckLogException(ex);
            if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
              throw;
          }
        }

        // Any stop event left from an earlier run is disposed; a new one is created below only if
        // the timing thread starts.
        EventWaitHandle ewhStopToDispose= eventStop;
        Util.VerySafeDispose(ref ewhStopToDispose);
        eventStop= null;

        // The barriers make the loaded state visible to the timing thread, which reads
        // taskMgrState without a lock.
        Thread.MemoryBarrier();
        BakExApplication.LoadTaskManagerState(taskMgrState);
        Thread.MemoryBarrier();

        // Without HasTiming no thread starts and IsRunning stays false, so starts, pauses and
        // stops all return NotRunning.
        if (BakExLicensing.GetCurrent().HasAllPermission(NmsslPermissionId.HasTiming))
        {
          eventStop= new EventWaitHandle(false, EventResetMode.ManualReset);
          // The timing thread gets a 1 MiB stack (1048576 bytes).
          thread= new Thread(TimingThreadProc, 1048576);
          thread.Start();
        }
      }
      finally
      {
        helper.Dispose();
      }
    }

    /// <summary>
    /// Shuts down in this order: refuse new calls, wake the timing thread, ask each run to stop,
    /// wait for the timing thread, save the state, wait for the task threads, close the log. The
    /// finally block saves network client data even if a step throws.
    /// </summary>
    internal static void Stop()
    {
      MtCriticalSection.Helper helper= default(MtCriticalSection.Helper);
      try
      {
        mtcsThread.Enter(ref helper);

        // Set first, so from here on every task call that checks stopping returns at once.
        stopping= true;
        if (thread != null)
        {
          stopThread= true;
          EventWaitHandle ewhStop= eventStop;
          // Setting the manual-reset event makes the timing thread's WaitOne(2000) return at once
          // instead of after up to 2 seconds.
          ewhStop?.Set();
        }

        // Runs are only asked to stop here; their threads are waited for further down.
        lock (syncTasks)
        {
          if (lstTasks != null)
            for (int i = 0 ; i < lstTasks.Count ; ++i)
              lstTasks[i].TaskRun.RequestStop();
        }

        if (thread != null)
        {
          // The timing thread gets up to 100 × 100 ms = 10 seconds to see stopThread before its
          // wait is interrupted (.NET refuses Thread.Abort); the loop then ends on stopThread.
          for (int i= 0 ; thread.IsAlive && i < 100 ; ++i)
            Thread.Sleep(100);
          if (thread.IsAlive)
            thread.Interrupt();

          thread= null;
        }

        EventWaitHandle ewhStopToDispose= eventStop;
        Util.VerySafeDispose(ref ewhStopToDispose);
        eventStop= null;

        // Saved after the timing thread is gone, so no last-check or last-run update arrives after
        // the save.
        if (taskMgrState.IsDirtyVolatile)
          BakExApplication.SaveTaskManagerState(taskMgrState, settingsProvider.Settings_Locked.EncryptedByTheOs);

        // Holds the start tick. The unsigned difference below stays right across the 2^32 ms wrap;
        // for example, start 4294967000 and now 200 give 496 ms.
        uint msTickSavedPlusTimeout= unchecked((uint) Environment.TickCount);
        for (;;) // Done in a burst of 200ms loops for an overall maximum of 120 seconds.
        {
          lock (syncTasks)
          {
            for (int i= lstTasks.Count - 1; i >= 0; --i)
            {
              if (!lstTasks[i].Thread.IsAlive)
              {
                dicTasks.Remove(lstTasks[i].TaskRun.BakTask.InternalId);
                lstTasks.RemoveAt(i);
              }
            }
            // Only finished threads are removed here, from both lstTasks and dicTasks, so the two
            // keep holding the same pairs.
            if (lstTasks == null || lstTasks.Count <= 0)
              break;
          }
          Thread.Sleep(200);

          // Waiting ends after 120,000 ms even if some task threads are still alive; their pairs
          // stay in the lists.
          if (unchecked((uint) Environment.TickCount - msTickSavedPlusTimeout) >= 120000U)
            break;
        }

        // AddLogEntryToTheCurrentFile is used instead of AddLogEntry, so the shutdown lines never
        // start a new log file.
        lock (syncLog)
        {
          if (swLog != null)
          {
            AddLogEntryToTheCurrentFile(new TaskMgrLogEntry(TaskMgrLogEntryType.TaskManager, null, BakExApplication.GetLocStr("TaskMgr_msgTaskMgrLogStopping")));
            AddLogEntryToTheCurrentFile(new TaskMgrLogEntry(TaskMgrLogEntryType.TaskManager, null, BakExApplication.GetLocStr("TaskMgr_msgTaskMgrAppStopping")));
            CloseLogStream();
          }
        }
      }
      finally
      {
        helper.Dispose();
        NetworkClientsObserver.SaveCurrentData();
      }
    }

    #endregion API for App.cs initialization.

    #region App & tasks API (status.cs, startup.cs) ...

    /// <summary>
    /// Releases one thread waiting on eventTaskFinish; with auto-reset, a Set with no waiter stays
    /// signaled until the next wait takes it.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void SignalTaskFinish()
    {
      eventTaskFinish.Set();
    }

    /// <summary>
    /// Opens a log on demand. If UpdateLogFileName returns without opening one (no settings or no
    /// folder), the writes below do nothing because swLog stays null.
    /// </summary>
    internal static void CheckStartLogger()
    {
      if (swLog != null)
        return;
      UpdateLogFileName();
      LogAssemblyInfo();
      AddLogEntry(new TaskMgrLogEntry(TaskMgrLogEntryType.TaskManager, null, BakExApplication.GetLocStr("TaskMgr_msgTaskMgrLogStarted")));
    }

    /// <summary>
    /// The stopping line is written before the writer closes, and the close happens under syncLog
    /// so no other writer is in the middle of a line.
    /// </summary>
    internal static void CheckStopLogger()
    {
      if (swLog == null)
        return;
      AddLogEntry(new TaskMgrLogEntry(TaskMgrLogEntryType.TaskManager, null, BakExApplication.GetLocStr("TaskMgr_msgTaskMgrLogStopping")));
      lock (syncLog)
      {
        CloseLogStream();
      }
    }

    /// <summary>
    /// Only queues the request; the caller or a later CheckAndStartScheduledTasks pass starts it.
    /// There is no stopping check here, so requests can be queued at any time.
    /// </summary>
    internal static TaskStartRequest ScheduleTaskStart(TaskRun parentTask, ulong ulBakTaskId, DateTimePair start, bool forceDtOnAll)
    {
      lock (syncTasks)
      {
        TaskStartRequest tsr= new TaskStartRequest(parentTask, ulBakTaskId, start, forceDtOnAll);
        lstStartRequests.Add(tsr);
        return tsr;
      }
    }

    /// <summary>
    /// Called from StartTask, PauseTask, ResumeTask, StopTask, FilterOutCompletedTasks and
    /// TryScheduleTaskAction, often with syncTasks already held, which Monitor allows. The flag
    /// prevents recursion: StartTask and FilterOutCompletedTasks, called from the loop, re-enter
    /// here and return at the first check.
    /// </summary>
    internal static void CheckAndStartScheduledTasks()
    {
      if (checkingScheduledTasks)
        return;

      try
      {
        lock (syncTasks)
        {
          if (checkingScheduledTasks)
            return;

          checkingScheduledTasks= true;

          for (int i= 0; i < lstStartRequests.Count; ++i)
          {
            TaskStartRequest tsr= lstStartRequests[i];
            // Cancelled requests and requests already started are dropped; i steps back so the
            // element that moves into slot i is not skipped.
            if (tsr.WasCancelled || tsr.TaskStarted != null)
            {
              lstStartRequests.RemoveAt(i);
              --i;
              continue;
            }

            TaskPair tpPrev;
            // A request waits while a run of the same task is alive; if that run has ended,
            // completed runs are removed and the map is checked again.
            if (dicTasks.TryGetValue(tsr.TaskId, out tpPrev))
            {
              if (tpPrev.Thread.IsAlive)
                continue;
              else
              {
                FilterOutCompletedTasks();
                if (dicTasks.ContainsKey(tsr.TaskId))
                  continue;
              }
            }

            // A failed start leaves the request queued for a later pass. A successful one removes
            // it, and StartTask has already marked it started.
            TaskMgrResult tmr= StartTask(tsr, tsr.TaskId, false, 0, tsr.Start);
            if (tmr.Success)
            {
              lstStartRequests.RemoveAt(i);
              --i;
            }
          }
        }
      }
      finally
      {
        checkingScheduledTasks= false;
      }
    }

    /// <summary>
    /// Queues a start when the task is idle, or when BeforeRun asks to wait for or stop a running
    /// run and then restart; only the idle case tries to start at once. For any other BeforeRun
    /// while running, it returns null and queues nothing. statusPrev and taskRunPrev report what
    /// was found.
    /// </summary>
    internal static TaskStartRequest TryScheduleTaskAction(TaskRun taskRunNew, out TaskRunStatus statusPrev,
      out TaskRun taskRunPrev, TaskAction taskAction, DateTimePair start, bool forceDtOnAll)
    {
      statusPrev= TaskRunStatus._INVALID;
      taskRunPrev= null;

      ShipAssert.TestCode(taskAction.ActionType == TaskAction.ActType.Task, "AATG");

      // Checked once without the lock to skip cheaply, and again inside the lock because Stop may
      // begin between the two checks.
      if (stopping || stopThread || !IsRunning)
        return null;

      lock (syncTasks)
      {
        if (stopping || stopThread || !IsRunning)
          return null;

        TaskPair tpPrev;
        statusPrev= GetTaskStatus(taskAction.TaskId, out tpPrev);
        taskRunPrev= tpPrev.TaskRun;

        TaskStartRequest tsr= null;
        if (statusPrev == TaskRunStatus.NotRunning ||
          taskAction.BeforeRun == TaskAction.PreChoice.IfRunning_WaitAndRestart ||
          taskAction.BeforeRun == TaskAction.PreChoice.IfRunning_StopAndRestart)
        {
          tsr= ScheduleTaskStart(taskRunNew, taskAction.TaskId, start, forceDtOnAll);
          if (statusPrev == TaskRunStatus.NotRunning)
            CheckAndStartScheduledTasks();
        }

        return tsr;
      }
    }

    /// <summary>
    /// Polls every 10 ms until the run reports statusDesired or msWait ms pass; msWait of 0 or less
    /// skips waiting. Success is always true, and only the message says whether the state was
    /// reached. For example, msWait 500 on a run that pauses after 120 ms returns after about 12
    /// polls with the succeeded text.
    /// </summary>
    private static TaskMgrResult WaitForTaskStatus(TaskRun taskRun, TaskRunStatus statusDesired, int msWait,
      string resNameSucceded, string resNameStillWorking)
    {
      if (msWait > 0 && taskRun != null && taskRun.Status != statusDesired)
      {
        uint msTickStart= unchecked((uint) Environment.TickCount);
        do
        {
          Thread.Sleep(10);
        } while (taskRun.Status != statusDesired && unchecked((uint) Environment.TickCount - msTickStart) < checked((uint) msWait));
        IncrementTaskChangeMarker();
      }

      TaskRunStatus tsNow= taskRun.Status;
      return new TaskMgrResult(true, tsNow, BakExApplication.GetLocStr(tsNow == statusDesired ? resNameSucceded : resNameStillWorking));
    }

    /// <summary> Attempts to start the task given the supplied configuration Id.  Note that if the task should
    /// be paused ("paused" is a different status than "stopped"/"not running,") it will be set to running. </summary>
    internal static TaskMgrResult StartTask(ulong ulBakTaskId, bool resumeIfPaused, int msWaitOnResuming)
    {
      return StartTask((TaskStartRequest) null, ulBakTaskId, resumeIfPaused, msWaitOnResuming, default(DateTimePair));
    }

    /// <summary> Attempts to start the task given the supplied configuration Id.  Note that if the task should
    /// be paused ("paused" is a different status than "stopped"/"not running,") it will be set to running. </summary>
    internal static TaskMgrResult StartTask(TaskStartRequest request, ulong ulBakTaskId, bool resumeIfPaused,
      int msWaitOnResuming, DateTimePair start)
    {
      // The license is checked before anything else, so even queued requests fail while it is not
      // valid.
      string strErrLic;
      if (!BakExLicensing.IsCurrentLicenseOkNow(true, out strErrLic))
        return new TaskMgrResult(false, TaskRunStatus.NotRunning, strErrLic);

      // A request overrides both the id and the start time passed as arguments.
      if (request != null)
      {
        ulBakTaskId= request.TaskId;
        start= request.Start;
      }
      if (stopping || stopThread || !IsRunning)
        return new TaskMgrResult(false, TaskRunStatus.NotRunning, string.Empty);

      NetworkClientsObserver.CheckSaveCurrentData();

      lock (syncTasks)
      {
        if (stopping || stopThread || !IsRunning)
          return new TaskMgrResult(false, TaskRunStatus.NotRunning, string.Empty);

        // Pending requests are served before this direct start. If one of them starts this same
        // task, the lookup below finds its live thread and reports the task as still active.
        CheckAndStartScheduledTasks();

        TaskPair tp;
        if (dicTasks.TryGetValue(ulBakTaskId, out tp))
        {
          // Only a live run blocks a start. A paused run is resumed when resumeIfPaused is set;
          // otherwise the call returns Success true with the still-active message.
          if (tp.Thread.IsAlive)
          {
            TaskRunStatus ts= tp.TaskRun.Status;
            if (resumeIfPaused && ts == TaskRunStatus.Paused)
              return ResumeTask(ulBakTaskId, msWaitOnResuming);
            else
              return new TaskMgrResult(true, TaskRunStatus.Running, BakExApplication.GetLocStr("TaskMgr_errTaskStillActive"));
          }
          // A dead run is removed so that dicTasks.Add below does not meet a duplicate key.
          FilterOutCompletedTasks();
        }

        Settings settings= settingsProvider.Settings_Locked;
        BackupTask bakTask= settings.TryGetObjectById<BackupTask>(ulBakTaskId);
        if (bakTask == null)
          return new TaskMgrResult(false, TaskRunStatus.NotRunning, BakExApplication.GetLocStr("TaskMgr_errTaskDoesNotExists"));
        if (!bakTask.Enabled)
          return new TaskMgrResult(false, TaskRunStatus.NotRunning, BakExApplication.GetLocStr("TaskMgr_errTaskIsNotEnabled"));

        // Every source must resolve, and paths are summed over the resolved sources. For example,
        // two sources with 3 and 0 paths and no actions give iPaths 3 and pass, while one
        // unresolved source fails the whole start.
        int iInvalidSources= 0, iPaths= 0;
        int iActions= bakTask.ActionsBefore.SafeLength + bakTask.ActionsAfter.SafeLength;
        for (int i= 0; i < bakTask.Sources.Length; ++i)
        {
          BackupSource bakSrc= bakTask.Sources[i].TryGetBackupSource(settings);
          if (bakSrc != null)
            iPaths+= bakSrc.Paths.SafeLength;
          else
            ++iInvalidSources;
        }
        if (iInvalidSources > 0)
          return new TaskMgrResult(false, TaskRunStatus.NotRunning, BakExApplication.GetLocStr("TaskMgr_errInvalidSources"));
        if (iPaths <= 0 && iActions <= 0)
          return new TaskMgrResult(false, TaskRunStatus.NotRunning, BakExApplication.GetLocStr("TaskMgr_errNoPathsNoActions"));

        // Two 64-bit halves form one counter: Lo carries into Hi, and if Hi wraps too, Lo becomes
        // 1. Starting from (0, 0), the pair never returns to (0, 0), which StopTask takes to mean
        // any run.
        unchecked { if (++ulStartIdLo == 0UL) if (++ulStartIdHi == 0UL) ulStartIdLo= 1UL; }
        TaskRun taskRun= new TaskRun(settings, bakTask, start,
          request != null ? request.ForceDtOnAll : false, ulStartIdLo, ulStartIdHi);
        TaskPair tpNew= new TaskPair();
        // The finally block runs even if creating or starting the thread throws, so the request is
        // still marked started and ParentThread gets the Thread of tpNew, which is null if the
        // pair was never built.
        try
        {
          Thread thr= new Thread(taskRun.Run);
          tpNew= new TaskPair(thr, taskRun);
          thr.Start();
        }
        finally
        {
          taskRun.ParentThread= tpNew.Thread;

          if (request != null)
            request.SetTaskStarted(taskRun);
        }

        // Both collections get the same pair, which keeps them in step.
        lstTasks.Add(tpNew);
        dicTasks.Add(bakTask.InternalId, tpNew);

        IncrementTaskChangeMarker();

        return new TaskMgrResult(true, TaskRunStatus.Running, BakExApplication.GetLocStr("TaskMgr_msgStarted"));
      }
    }

    /// <summary>
    /// Asks the run to pause under the lock, then waits outside it, so other calls are not blocked
    /// during the wait.
    /// </summary>
    internal static TaskMgrResult PauseTask(ulong ulBakTaskId, int msWait)
    {
      if (stopping || stopThread || !IsRunning)
        return new TaskMgrResult(false, TaskRunStatus.NotRunning, string.Empty);

      TaskRun taskRun= null;
      lock (syncTasks)
      {
        if (stopping || stopThread || !IsRunning)
          return new TaskMgrResult(false, TaskRunStatus.NotRunning, string.Empty);

        CheckAndStartScheduledTasks();

        TaskPair tp;
        if (!dicTasks.TryGetValue(ulBakTaskId, out tp))
          return new TaskMgrResult(false, TaskRunStatus.NotRunning, BakExApplication.GetLocStr("TaskMgr_errTaskNotActive"));
        if (!tp.Thread.IsAlive)
          return new TaskMgrResult(false, TaskRunStatus.NotRunning, BakExApplication.GetLocStr("TaskMgr_errTaskNotActive"));

        taskRun= tp.TaskRun;
        taskRun.RequestPause();

        IncrementTaskChangeMarker();
      }
      return WaitForTaskStatus(taskRun, TaskRunStatus.Paused, msWait, "TaskMgr_msgPaused", "TaskMgr_msgPausing");
    }

    internal static TaskMgrResult ResumeTask(ulong ulBakTaskId, int msWait)
    {
      if (stopping || stopThread || !IsRunning)
        return new TaskMgrResult(false, TaskRunStatus.NotRunning, string.Empty);

      TaskRun taskRun= null;
      lock (syncTasks)
      {
        if (stopping || stopThread || !IsRunning)
          return new TaskMgrResult(false, TaskRunStatus.NotRunning, string.Empty);

        CheckAndStartScheduledTasks();

        TaskPair tp;
        if (!dicTasks.TryGetValue(ulBakTaskId, out tp))
          return new TaskMgrResult(false, TaskRunStatus.NotRunning, BakExApplication.GetLocStr("TaskMgr_errTaskNotActive"));
        if (!tp.Thread.IsAlive)
          return new TaskMgrResult(false, TaskRunStatus.NotRunning, BakExApplication.GetLocStr("TaskMgr_errTaskNotActive"));

        taskRun= tp.TaskRun;
        taskRun.RequestResume();

        IncrementTaskChangeMarker();
      }
      return WaitForTaskStatus(taskRun, TaskRunStatus.Running, msWait, "TaskMgr_msgResumed", "TaskMgr_msgResuming");
    }

    internal static TaskMgrResult StopTask(ulong ulBakTaskId, int msWait)
    {
      return StopTask(ulBakTaskId, 0UL, 0UL, msWait);
    }

    /// <summary>
    /// A nonzero startIdLo/startIdHi pair stops the run only if it got those ids when it started,
    /// so a stop aimed at an earlier run cannot end a newer run of the same task; (0, 0) stops
    /// whatever run is active.
    /// </summary>
    internal static TaskMgrResult StopTask(ulong ulBakTaskId, ulong startIdLo, ulong startIdHi, int msWait)
    {
      if (stopping || stopThread || !IsRunning)
        return new TaskMgrResult(false, TaskRunStatus.NotRunning, string.Empty);

      TaskRun taskRun= null;
      lock (syncTasks)
      {
        if (stopping || stopThread || !IsRunning)
          return new TaskMgrResult(false, TaskRunStatus.NotRunning, string.Empty);

        CheckAndStartScheduledTasks();

        TaskPair tp;
        // A run already stopping or stopped is reported as not active instead of being asked
        // again.
        if (!dicTasks.TryGetValue(ulBakTaskId, out tp) ||
          !tp.Thread.IsAlive || tp.TaskRun.IsStopped)
          return new TaskMgrResult(false, TaskRunStatus.NotRunning, BakExApplication.GetLocStr("TaskMgr_errTaskNotActive"));
        if (!tp.Thread.IsAlive)
          return new TaskMgrResult(false, TaskRunStatus.NotRunning, BakExApplication.GetLocStr("TaskMgr_errTaskNotActive"));

        taskRun= tp.TaskRun;
        if (startIdLo != 0U || startIdHi != 0U)
        {
          if (startIdLo != taskRun.StartIdLo || startIdHi != taskRun.StartIdHi)
            return new TaskMgrResult(false, TaskRunStatus.NotRunning, string.Empty);

        }
        taskRun.RequestStop();

        IncrementTaskChangeMarker();
      }
      return WaitForTaskStatus(taskRun, TaskRunStatus.NotRunning, msWait, "TaskMgr_msgStopped", "TaskMgr_msgStopping");
    }

    /// <summary> Performs a background clean-up checkup and returns the current number of task instances that
    /// are assumed to be running.   </summary>
    internal static int FilterOutCompletedTasks()
    {
      // Returns -1 while stopping or when there is no timing thread. Otherwise the count includes
      // paused runs, since only runs whose threads have ended are removed.
      if (stopping || stopThread || !IsRunning)
        return -1;

      lock (syncTasks)
      {
        if (stopping || stopThread || !IsRunning)
          return -1;

        bool bChanged= false;
        for (int i= lstTasks.Count - 1; i >= 0; --i)
        {
          TaskPair tp= lstTasks[i];
          if (!tp.Thread.IsAlive)
          {
            lstTasks.RemoveAt(i);
            dicTasks.Remove(tp.TaskRun.BakTask.InternalId);
            bChanged= true;
          }
        }

        CheckAndStartScheduledTasks();

        // The marker moves only when something was removed.
        if (bChanged)
          IncrementTaskChangeMarker();
        return lstTasks.Count;
      }
    }

    internal static TaskRunStatus GetTaskStatus(ulong ulBakTaskId)
    {
      TaskPair tp;
      return GetTaskStatus(ulBakTaskId, out tp);
    }

    /// <summary>
    /// taskPair is the default pair when no run is tracked. A tracked run whose thread has ended
    /// reports NotRunning but stays listed until it is removed.
    /// </summary>
    internal static TaskRunStatus GetTaskStatus(ulong ulBakTaskId, out TaskPair taskPair)
    {
      taskPair= default(TaskPair);

      if (stopping || stopThread || !IsRunning)
        return TaskRunStatus.NotRunning;

      lock (syncTasks)
      {
        if (stopping || stopThread || !IsRunning) 
          return TaskRunStatus.NotRunning;

        if (!dicTasks.TryGetValue(ulBakTaskId, out taskPair))
        {
          taskPair= default(TaskPair);
          return TaskRunStatus.NotRunning;
        }

        return !taskPair.Thread.IsAlive ? TaskRunStatus.NotRunning : taskPair.TaskRun.Status;
      }
    }

    /// <summary>
    /// Replaces the caller's dictionary content with one entry per tracked run: its progress
    /// fraction as a float and its status. The dictionary is left untouched while stopping or when
    /// there is no timing thread.
    /// </summary>
    internal static void GetAllTaskStatuses(Dictionary<ulong, ValueTuple<float, TaskRunStatus>> dicStatuses)
    {
      if (stopping || stopThread || !IsRunning)
        return;

      lock (syncTasks)
      {
        if (stopping || stopThread || !IsRunning) 
          return;

        dicStatuses.Clear();
        for (int i= 0; i < lstTasks.Count; ++i)
        {
          TaskPair tp= lstTasks[i];
          dicStatuses.Add(tp.TaskRun.BakTask.InternalId,
            new ValueTuple<float, TaskRunStatus>((float) tp.TaskRun.Progress.RelativeProcessed,
              !tp.Thread.IsAlive ? TaskRunStatus.NotRunning : tp.TaskRun.Status));
        }
      }
    }

    #endregion App & tasks API (status.cs, startup.cs).

    #region Timer thread ...

    /// <summary>
    /// Restarts the timing loop after any exception, which is logged and reported, so one bad pass
    /// does not end scheduling; only stopThread ends the outer loop.
    /// </summary>
    private static void TimingThreadProc()
    {
      Thread.MemoryBarrier();
      while (!stopThread)
      {
        try
        {
          Actual_TimingThreadProc();
          continue;
        }
        catch (Exception ex)
        {
          if (swLog != null)
            CheckLogException(ex);

          BakExWeb.SafeReportException(ex, false);

          if (ex is ThreadAbortException)
            throw;
        }
        finally
        {
          Thread.MemoryBarrier();
        }
      }
    }

    /// <summary>
    /// Each pass waits up to 2 seconds on the stop event, so the pass counts below roughly map to
    /// time: 4 passes about 8 s, 32 about 64 s, 240 about 8 minutes, plus the time spent on the
    /// work in those passes.
    /// </summary>
    private static void Actual_TimingThreadProc()
    {
      EventWaitHandle ewhTimerStop= eventStop;
      TaskManagerState tms= taskMgrState;
      NmsslLicense nmssl= BakExLicensing.GetCurrent();
      Settings settingsLoc= null;
      unchecked
      {
        uint uiCounter= 0U;
        uint uiLastLicCheckTick= 0U;
        while (!stopThread)
        {
          // The watchdog is skipped until uiCounter exceeds 5.
          if (uiCounter > 5)
          {
            App.MainWindowWatchDog();
          }

          // On every fourth pass, the license is re-read if at least 30,000 ms have passed; the
          // unsigned tick difference stays right across the wrap.
          if ((uiCounter % 4U) == 0U)
          {
            uint uiTick= (uint)Environment.TickCount;
            if (uiTick - uiLastLicCheckTick >= 30000U)
            {
              nmssl= BakExLicensing.GetCurrent();
              uiLastLicCheckTick= uiTick;
            }
          }

          // CheckDeleteOldLogs throttles itself to once an hour; this gate only skips it during
          // the first 240 passes.
          if (uiCounter > 240)
            CheckDeleteOldLogs();

          // On null settings the loop yields with Sleep(0) and retries, without counting a pass or
          // waiting on the stop event.
          Settings settings= settingsProvider.GetWithLockWhenChanged(ref settingsLoc);
          if (settings == null)
          {
            Thread.Sleep(0);
            continue;
          }
          // threadIter is shared so that ThreadIter readers see progress; uiCounter follows it.
          uiCounter= ++threadIter;

          // Every 240th pass drops state entries that FilterOutUnusedEntries finds unused for the
          // current settings.
          if ((uiCounter % 240U) == 0U)
            tms.FilterOutUnusedEntries(settings);


          // Every 32nd pass checks the timing permission. If it is missing, nothing is scheduled
          // and the loop waits in 2-second steps, re-reading the license, until the permission
          // returns or the stop event is set.
          if ((uiCounter & 31U) == 0U)
          {
            if (nmssl == null || !nmssl.HasAllPermission(NmsslPermissionId.HasTiming))
            {
              while (!stopThread && (nmssl == null || !nmssl.HasAllPermission(NmsslPermissionId.HasTiming)))
              {
                if (ewhTimerStop.WaitOne(2000))
                  break;
                nmssl= BakExLicensing.GetCurrent();
                uiLastLicCheckTick= (uint)Environment.TickCount;
              }

              continue;
            }
          }

          // Look-back window: a task with no recorded last check looks back 1 minute, and no task
          // looks back more than 15 minutes.
          DateTimePair dtpNow= DateTimePair.Now;
          DateTimePair dtpInitialCheckSinceLast= dtpNow.Add(TimeSpan.FromMinutes(-1.0));
          DateTimePair dtpOldestCheckSinceLast= dtpNow.Add(TimeSpan.FromMinutes(-15.0));

          for (int i= 0 ; i < settings.Tasks.Length && !stopThread; ++i)
          {
            BackupTask bt= settings.Tasks[i];
            Timing timing= bt.Timing;
            // Tasks without intervals are skipped.
            if (timing.Intervals.Length > 0)
            {
              // Records whether the intervals use UTC, local time or both, stopping once both are
              // seen, so the comparisons below use only the clocks in use.
              bool bHasUtc= false;
              bool bHasLoc= false;
              for (int i1= 0 ; i1 < timing.Intervals.Length ; ++i1)
              {
                if (timing.Intervals[i1].UtcStart)
                {
                  bHasUtc= true;
                  if (bHasLoc)
                    break;
                }
                else
                {
                  bHasLoc= true;
                  if (bHasUtc)
                    break;
                }
              }

              DateTimePair lastCheck;
              DateTimePair lastRun;
              if (!tms.TryGetLastCheck(bt.InternalId, out lastCheck))
                lastCheck= dtpInitialCheckSinceLast;
              if (!tms.TryGetLastRun(bt.InternalId, out lastRun))
                lastRun= default(DateTimePair);

              // A last check older than 15 minutes is moved up to now minus 15 minutes, and one in
              // the future (the clock went back) is set to now. For example, after 2 hours with
              // the app closed, the window passed to GetNextAlignedStart begins 15 minutes back,
              // not 2 hours.
              if ((bHasUtc && lastCheck.Utc < dtpOldestCheckSinceLast.Utc) ||
                (bHasLoc && lastCheck.Loc < dtpOldestCheckSinceLast.Loc))
              {
                lastCheck= dtpOldestCheckSinceLast;
                tms.SetLastCheck(bt.InternalId, lastCheck);
              }
              else if ((bHasUtc && lastCheck.Utc > dtpNow.Utc) || (bHasLoc && lastCheck.Loc > dtpNow.Loc))
              {
                lastCheck= dtpNow;
                tms.SetLastCheck(bt.InternalId, lastCheck);
              }
              // A last run later than the last check is moved back to it, keeping lastRun <=
              // lastCheck on every clock in use.
              if ((bHasUtc && lastRun.Utc > lastCheck.Utc) || (bHasLoc && lastRun.Loc > lastCheck.Loc))
              {
                lastRun= lastCheck;
                tms.SetLastRun(bt.InternalId, lastRun);
              }

              for (int i1= 0 ; i1 < timing.Intervals.Length ; ++i1)
              {
                Timing.Interval interval= timing.Intervals[i1];
                DateTime? dtNextTryStart;
                // Each interval is evaluated on its own clock, UTC or local.
                if (interval.UtcStart)
                  dtNextTryStart= interval.GetNextAlignedStart(lastRun.Utc, lastCheck.Utc, dtpNow.Utc);
                else
                  dtNextTryStart= interval.GetNextAlignedStart(lastRun.Loc, lastCheck.Loc, dtpNow.Loc);

                // The check time is recorded before any start, so the next pass starts its
                // look-back from now.
                tms.SetLastCheck(bt.InternalId, dtpNow);

                // The first interval that yields a start time ends this task's interval loop,
                // whether or not the task was started.
                if (dtNextTryStart.HasValue)
                {
                  // Holding syncTasks across the status check and the start keeps another thread
                  // from starting the same task in between; StartTask takes the same lock again,
                  // which Monitor allows.
                  lock (syncTasks)
                  if (GetTaskStatus(bt.InternalId) == TaskRunStatus.NotRunning)
                  {
                    // The last run is set to the returned slot time, not the current time, and it
                    // is set before StartTask, so a failed start still marks this slot as used.
                    // msWait -1 makes StartTask return without waiting.
                    tms.SetLastRun(bt.InternalId,
                      interval.UtcStart ? DateTimePair.FromUtc(dtNextTryStart.Value) : DateTimePair.FromLoc(dtNextTryStart.Value));
                    TaskManager.StartTask(bt.InternalId, false, -1);

                    // Now and both window bounds are refreshed because the start may have taken
                    // time and the remaining tasks compare against them.
                    dtpNow= DateTimePair.Now;
                    dtpInitialCheckSinceLast= dtpNow.Add(TimeSpan.FromMinutes(-1.0));
                    dtpOldestCheckSinceLast= dtpNow.Add(TimeSpan.FromMinutes(-15.0));
                    if (stopThread)
                      return;
                  }
                  break;
                }
              }
            }
          }

          // The wait returns early when Stop sets the event, and the while condition then sees
          // stopThread.
          ewhTimerStop.WaitOne(2000);
        }
      }

      Thread.MemoryBarrier();
    }

    #endregion Timer thread ...

    #region Logger thread ...

    /// <summary>
    /// Takes the writer out of swLog and disposes it, which also closes the file stream it owns;
    /// every caller holds syncLog.
    /// </summary>
    private static void CloseLogStream()
    {
      StreamWriter swTmp= swLog;
      Util.VerySafeDispose(ref swTmp);
      swLog= null;
    }
    /// <summary>
    /// Opens a new log file named bkex- plus the UTC time to the second plus .log, in the app log
    /// folder taken from settings. Returns without a log when settings or the folder are not
    /// available.
    /// </summary>
    private static void UpdateLogFileName()
    {
      if (settingsProvider == null || !settingsProvider.IsInitialized)
        return;

      PelretoFolderInfo dfiLog= BakExApplication.GetBakExAppLogFolderInfo(settingsProvider.Settings_Locked, false);
      if (dfiLog.IsNull)
        return;
      bool bDisp= true;

      Stream fs= null;

      string strFileName= "bkex-" + DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture) + ".log";
      try
      {
        // Only the first concurrent caller opens the file. The others poll up to 50 times with
        // sleeps of 0, 10, ..., 490 ms (about 12 s in all), returning as soon as a log exists,
        // Stop has begun, or the counter shows the opener has finished.
        if (Interlocked.Increment(ref inUpdateLogFileName) != 1)
        {
          for (int i= 0 ; i < 50 ; ++i)
          {
            if (HasLog || stopping)
              break;
            if (inUpdateLogFileName == 1)
              return;
            Thread.Sleep(i * 10);
          }
          return;
        }

        // OpenOrCreate plus a seek to the end appends to a file of the same second if one exists,
        // and FileShare.Read lets others read the log while it is written.
        fs= new FileStream(PathUtils.Windows.SafeConcat(dfiLog.FullPath, strFileName), FileMode.OpenOrCreate,
          FileAccess.Write, FileShare.Read);
        fs.Seek(0L, SeekOrigin.End);

        {
          {
            lock (syncLog)
            {
              CloseLogStream();
              // With leaveOpen false the writer owns fs from here on, so bDisp is cleared and the
              // finally block must not dispose fs.
              swLog= new StreamWriter(fs, Encoding.UTF8, 16384, false);
              bDisp= false;
              msLogStart= unchecked((uint) Environment.TickCount);
            }
          }
        }
      }
      finally
      {
        // The decrement also runs on the early-return paths, because the increment happened inside
        // this try; fs is disposed only if it never became the writer's stream.
        Interlocked.Decrement(ref inUpdateLogFileName);
        if (bDisp && fs != null)
          if (swLog == null || swLog.BaseStream != fs)
            Util.VerySafeDispose(ref fs);
      }
    }

    /// <summary>
    /// Starts a new file first when the open one is older than 24 hours (86,400,000 ms of ticks)
    /// and forceNoUpdate is false.
    /// </summary>
    internal static unsafe void AddLogEntry(TaskMgrLogEntry entry, bool forceNoUpdate= false)
    {
      if (!forceNoUpdate && unchecked((uint) Environment.TickCount - msLogStart) > /* 24 hours */ 1000U * 60 * 60 * 24 && swLog != null)
        UpdateLogFileName();
      AddLogEntryToTheCurrentFile(entry);
    }

    internal static unsafe void AddLogEntryToTheCurrentFile(TaskMgrLogEntry entry)
    {
      lock (syncLog)
      {
        StreamWriter swLoc= swLog;
        if (swLoc == null)
          return;

        StringBuilder strb= strbLog;
        strb.Clear();

        if (entry.Type == TaskMgrLogEntryType.TaskManager)
          strb.Append("M ");
        else if (entry.Type == TaskMgrLogEntryType.TaskStart)
          strb.Append("B ");
        else if (entry.Type == TaskMgrLogEntryType.TaskPause)
          strb.Append("P ");
        else if (entry.Type == TaskMgrLogEntryType.TaskResume)
          strb.Append("R ");
        else if (entry.Type == TaskMgrLogEntryType.TaskStop)
          strb.Append("S ");
        else if (entry.Type == TaskMgrLogEntryType.TaskComplete)
          strb.Append("C ");
        else if (entry.Type == TaskMgrLogEntryType.Error)
          strb.Append("E ");
        else
          throw new CodeException("AAGK");

        strb.Append(entry.UtcTime.ToString("yyyy-MM-dd HH:mm:ss.fff", System.Globalization.CultureInfo.InvariantCulture));
        strb.Append(" ");
        entry.FormatDetails(strb, true);

        ulong ulHash= Util.CalculateStringHash(strb);
        strb.Append("<@@");
        strb.Append(ulHash.ToString("x"));
        strb.Append("@@>");
        swLoc.WriteLine(strb.ToString());

        ++logCounter;
        // Flushes every 16th line, when the low four bits of logCounter are zero.
        if ((logCounter & 15U) == 0)
          FlushLog();
      }
    }

    /// <summary>
    /// Flushes the writer's buffer, then the FileStream with flushToDisk true, so the data goes to
    /// the disk and not only to the OS cache.
    /// </summary>
    internal static void FlushLog()
    {
      lock (syncLog)
      {
        swLog?.Flush();
        (swLog?.BaseStream as FileStream)?.Flush(true);
      }
    }

    /// <summary>
    /// Checks, at most once an hour by tick count, whether old logs should be deleted; the last
    /// deletion time is read from local settings while the LocalSettings mutex is held. If more
    /// than a day has passed, deletion runs on the thread pool and this call returns at once.
    /// </summary>
    internal static void CheckDeleteOldLogs()
    {
      uint uiTick= unchecked((uint) Environment.TickCount);

      // Never more often than 1 hour ...
      if (unchecked(uiTick - msLastLogDelCheck) < /* 1 hour */ 1000U * 60 * 60)
        return;
      msLastLogDelCheck= uiTick;

      DateTime dtLastCleanUp= DateTime.MinValue;
      Mutex mutx= null;
      try
      {
        mutx= LocalSettings.TryLockMutex();
        ulong ulLastLogDel= App.AppSettLocal.TryReadProperty<ulong>(propName_LastLogDel, 0ul);
        // A stored zero means no deletion was ever recorded; the minimum UTC time then makes the
        // one-day test pass.
        if (ulLastLogDel > 0UL)
          dtLastCleanUp= StreamUtil.ULongToDateTime(ulLastLogDel);
        else
          dtLastCleanUp= DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

        Util.SafeReleaseMutex(ref mutx);
      }
      catch(Exception ex)
      {
        if (swLog != null)
          CheckLogException(ex);
        if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
          throw;
        // When reading fails, the minimum time also lets the deletion go ahead.
        dtLastCleanUp= DateTime.MinValue;
      }
      finally
      {
        Util.SafeReleaseMutex(ref mutx);
      }

      if ((DateTime.UtcNow - dtLastCleanUp) <= TimeSpan.FromDays(1))
        return;
      Task.Run(new Action(DoDeleteOldLogs));
    }

    private static void DoDeleteOldLogs()
    {
      try
      {
        // Only the caller that raises the counter to 1 deletes; a concurrent caller only
        // decrements in finally.
        if (Interlocked.Increment(ref deletingOldLogs) == 1)
        {
          Mutex mutx= null;
          try
          {
            mutx= LocalSettings.TryLockMutex();
            // The new deletion time is written before deleting, so later checks skip for a day
            // even while this pass is still running.
            App.AppSettLocal.WriteProperty(propName_LastLogDel, StreamUtil.DateTimeToULong(DateTime.UtcNow), true);
          }
          finally
          {
            Util.SafeReleaseMutex(ref mutx);
          }

          Actual_DoDeleteOldLogs();
        }
      }
      finally
      {
        Interlocked.Decrement(ref deletingOldLogs);
      }
    }

    /// <summary>
    /// Two passes: x 0 cleans bkex- files from the app log folder using TaskMgrLogKeep, and x 1
    /// cleans task- files from the task-run log folder using TaskRunLogKeep. A missing folder skips
    /// its pass.
    /// </summary>
    private static void Actual_DoDeleteOldLogs()
    {
      Settings lastSettings= settingsProvider.Settings_Locked;

      for (int x= 0; x < 2; ++x)
      {
        PelretoFolderInfo dfi= x == 0 ? BakExApplication.GetBakExAppLogFolderInfo(lastSettings, false) : BakExApplication.GetTasksRunLogFolderInfo(lastSettings, false);
        if (dfi.IsNull)
          continue;

        DateTime dtCutOff= DateTime.UtcNow;
        string strPref= x == 0 ? "bkex-" : "task-";
        TimeSpan tsKeep= x == 0 ? lastSettings.TaskMgrLogKeep : lastSettings.TaskRunLogKeep;

        foreach (PelretoFileInfo dsfi in dfi.SafeGetFilesInfo(false))
        {
          int iPref= strPref.Length;
          string strName= dsfi.TryGetName();
          // Accepts only the prefix followed by yyyy-MM-dd-HH-mm-ss: 19 characters after the
          // prefix, with dashes at offsets 4, 7, 10, 13 and 16 and digits everywhere else. Other
          // files in the folder are left alone.
          if (strName.StartsWith(strPref, PathUtils.WindowsComparison) &&
            strName.Length >= iPref + 4 + 15 &&
            strName[iPref + 4] == '-' && strName[iPref + 7] == '-' && strName[iPref + 10] == '-' && strName[iPref + 13] == '-' && strName[iPref + 16] == '-' &&
            strName[iPref + 0].IsDigit() && strName[iPref + 1].IsDigit() && strName[iPref + 2].IsDigit() && strName[iPref + 3].IsDigit() &&
            strName[iPref + 5].IsDigit() && strName[iPref + 6].IsDigit() && strName[iPref + 8].IsDigit() && strName[iPref + 9].IsDigit() &&
            strName[iPref + 11].IsDigit() && strName[iPref + 12].IsDigit() && strName[iPref + 14].IsDigit() && strName[iPref + 15].IsDigit() &&
            strName[iPref + 17].IsDigit() && strName[iPref + 18].IsDigit())
          {
            int iYr= (strName[iPref + 0] - '0') * 1000 + (strName[iPref + 1] - '0') * 100 + (strName[iPref + 2] - '0') * 10 + (strName[iPref + 3] - '0');
            int iMon= (strName[iPref + 5] - '0') * 10 + (strName[iPref + 6] - '0');
            int iDay= (strName[iPref + 8] - '0') * 10 + (strName[iPref + 9] - '0');
            int iHr= (strName[iPref + 11] - '0') * 10 + (strName[iPref + 12] - '0');
            int iMin= (strName[iPref + 14] - '0') * 10 + (strName[iPref + 15] - '0');
            int iSec= (strName[iPref + 17] - '0') * 10 + (strName[iPref + 18] - '0');
            // The range checks reject clearly invalid fields. The catch below skips days that do
            // not exist in their month, such as day 31 of a 30-day month.
            if (iYr >= 1000 && iYr <= 5000 &&
              iMon >= 1 && iMon <= 12 && iDay >= 1 && iDay <= 31 &&
              iHr >= 0 && iHr <= 23 && iMin >= 0 && iMin <= 59 && iSec >= 0 && iSec <= 59)
            {
              DateTime dtLog;
              try
              {
                dtLog= new DateTime(iYr, iMon, iDay, iHr, iMin, iSec, DateTimeKind.Utc);
              }
              catch(ArgumentOutOfRangeException)
              {
                continue;
              }

              // A file is deleted when its age, counted from the time in its name, is at least the
              // keep span. For example, with a keep of 7 days a file named 8 days ago is deleted,
              // since 8 >= 7.
              if ((dtCutOff - dtLog) >= tsKeep)
              {
                try
                {
                  dsfi.Delete(null, false);
                }
                catch(Exception ex)
                {
                  // A failed delete is logged only when detailed error info is on, and the loop
                  // goes on to the other files unless the exception has to be rethrown.
                  if (lastSettings.LogDetailedErrorInfo && swLog != null)
                    CheckLogException(ex);
                  if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                    throw;
                }
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Always reports the exception. It is written to the log only when detailed error info is on
    /// and it is not the instance logged last; verbose settings log the full ToString, otherwise
    /// only the message.
    /// </summary>
    internal static unsafe void CheckLogException(Exception ex)
    {
      BakExWeb.SafeReportException(ex, false);

      if (swLog != null && settingsProvider.Settings_Locked.LogDetailedErrorInfo && !ReferenceEquals(ex, exPrevLogged))
      {
        Settings settingsLoc= SettingsProvider?.Settings_Locked;
        bool bVerbose= settingsLoc != null && settingsLoc.VerboseErrorInfo;

        exPrevLogged= ex;
        AddLogEntry(new TaskMgrLogEntry(TaskMgrLogEntryType.Error, null, bVerbose ? ex.ToString() : ex.Message));
      }
    }

    internal static int CheckLogLineHash(string strLine, string strOpen, string strClose)
    {
      int iHashStart= strLine.LastIndexOf(strOpen);
      int iHashEnd= strLine.Length - strClose.Length;
      // At least one character must lie between the markers and the line must end with strClose;
      // the last strOpen is used, so markers inside the details do not mislead it.
      if (iHashStart < 0 || iHashStart >= iHashEnd - strOpen.Length ||
        !strLine.EndsWith(strClose, StringComparison.Ordinal))
      {
        return -1;
      }

      ulong ulHashConverted= 0U;
      for (int i= iHashStart + strOpen.Length; i < iHashEnd; ++i)
      {
        int iDigit= strLine[i].ParseHexChar();
        if (iDigit < 0)
          return -1; // Not hex.
        // Each hex digit shifts in 4 bits; more than 16 digits push the earliest bits out.
        ulHashConverted<<= 4;
        ulHashConverted+= unchecked((byte) iDigit);
      }

      if (ulHashConverted == Util.CalculateStringHash(strLine, 0, iHashStart))
        return iHashStart;
      return -1;
    }

    /// <summary>
    /// Reads the 24-character form yyyy-MM-dd HH:mm:ss.fff plus a trailing space, as
    /// AddLogEntryToTheCurrentFile writes it, where offset 2 skips the type code and its space.
    /// Only the layout and the digits are checked here; field ranges are left to the DateTime
    /// constructor. A mismatch returns DateTime.MinValue.
    /// </summary>
    internal static DateTime ParseLogLineTimeStamp(string strLine, int iOffset)
    {
      if (strLine.Length - iOffset < 24 || strLine[iOffset + 4] != '-' || strLine[iOffset + 7] != '-' ||
        strLine[iOffset + 10] != ' ' || strLine[iOffset + 13] != ':' || strLine[iOffset + 16] != ':' ||
        strLine[iOffset + 19] != '.' || strLine[iOffset + 23] != ' ' ||
        !strLine[iOffset + 0].IsDigit() || !strLine[iOffset + 1].IsDigit() || !strLine[iOffset + 2].IsDigit() || !strLine[iOffset + 3].IsDigit() ||
        !strLine[iOffset + 5].IsDigit() || !strLine[iOffset + 6].IsDigit() || !strLine[iOffset + 8].IsDigit() || !strLine[iOffset + 9].IsDigit() ||
        !strLine[iOffset + 11].IsDigit() || !strLine[iOffset + 12].IsDigit() || !strLine[iOffset + 14].IsDigit() || !strLine[iOffset + 15].IsDigit() ||
        !strLine[iOffset + 17].IsDigit() || !strLine[iOffset + 18].IsDigit() || !strLine[iOffset + 20].IsDigit() || !strLine[iOffset + 21].IsDigit() ||
        !strLine[iOffset + 22].IsDigit())
      {
        return DateTime.MinValue;
      }

      int iYr= (strLine[iOffset + 0] - '0') * 1000 + (strLine[iOffset + 1] - '0') * 100 + (strLine[iOffset + 2] - '0') * 10 + (strLine[iOffset + 3] - '0');
      int iMon= (strLine[iOffset + 5] - '0') * 10 + (strLine[iOffset + 6] - '0');
      int iDay= (strLine[iOffset + 8] - '0') * 10 + (strLine[iOffset + 9] - '0');
      int iHr= (strLine[iOffset + 11] - '0') * 10 + (strLine[iOffset + 12] - '0');
      int iMin= (strLine[iOffset + 14] - '0') * 10 + (strLine[iOffset + 15] - '0');
      int iSec= (strLine[iOffset + 17] - '0') * 10 + (strLine[iOffset + 18] - '0');
      int iMS= (strLine[iOffset + 20] - '0') * 100 + (strLine[iOffset + 21] - '0') * 10 + (strLine[iOffset + 22] - '0');
      return new DateTime(iYr, iMon, iDay, iHr, iMin, iSec, iMS, DateTimeKind.Utc);
    }

    /// <summary>
    /// Escapes backslash, CR and LF as two-character sequences so that a value stays on one log
    /// line. The builder is created only at the first character that needs escaping, with the
    /// unchanged prefix copied in; a string with none is returned as is. For example, a, LF, b
    /// becomes a, backslash, n, b.
    /// </summary>
    internal static string EscapeLogLine(string strLine)
    {
      if (strLine == null)
        return string.Empty;
      StringBuilder strb= null;
      for (int i= 0; i < strLine.Length; ++i)
      {
        char c= strLine[i];
        if (c == '\\' || c == '\r' || c == '\n')
        {
          if (strb == null)
          {
            // A capacity of 1.25 times the input leaves room for some doubled characters.
            strb= new StringBuilder((strLine.Length * 10)/8);
            if (i > 0)
              strb.Append(strLine, 0, i);
          }

          if (c == '\\')
            strb.Append(@"\\");
          else if (c == '\r')
            strb.Append(@"\r");
          else if (c == '\n')
            strb.Append(@"\n");
        }
        else if (strb != null)
          strb.Append(c);
      }
      if (strb == null)
        return strLine;
      return strb.ToString();
    }

    /// <summary>
    /// Reverses EscapeLogLine. An escaped backslash always becomes one backslash, while escaped r
    /// and n become CR and LF only when unescapeNewLines is set and otherwise keep both characters.
    /// Null gives an empty string, and a string without backslashes is returned as is.
    /// </summary>
    internal static string UnescapeLogLine(string strLine, bool unescapeNewLines)
    {
      if (strLine == null)
      {
        DebugAssert.TestCode(false, "ABQZ");
        return string.Empty;
      }
      if (strLine.IndexOf('\\') < 0)
        return strLine;

      StringBuilder strb= new StringBuilder(strLine.Length);
      for (int i= 0; i < strLine.Length; ++i)
      {
        char c1= strLine[i];
        if (c1 != '\\')
        {
          strb.Append(c1);
          continue;
        }
        // A lone backslash at the end is dropped.
        if (i + 1 >= strLine.Length)
        {
          DebugAssert.TestCode(false, "ABQX");
          continue;
        }
        // c2 picks the escape. After any other character the backslash is dropped, and the next
        // iteration copies that character.
        char c2= strLine[i + 1];
        if (c2 == 'r')
        {
          if (unescapeNewLines)
          {
            strb.Append('\r');
            ++i;
          }
          else
            strb.Append(c1);
        }
        else if (c2 == 'n')
        {
          if (unescapeNewLines)
          {
            strb.Append('\n');
            ++i;
          }
          else
            strb.Append(c1);
        }
        else if (c2 == '\\')
        {
          strb.Append('\\');
          ++i;
        }
        else
          DebugAssert.TestCode(false, "ABQY");
      }
      return strb.ToString();
    }

    /// <summary> If the target file exists this methods checks the passed OverwritePolicy and returns an error
    /// string indicating so, or null it's OK to proceed anyway. </summary>
    internal static string CheckOverwritePolicy(string source, string target, OverwritePolicy overwritePolicy,
      bool isSourceFolder, bool inclFileName)
    {
      // Checks run in order: overwrite all, missing target, never overwrite, read-only targets
      // under the writable-only policies, then the older-only policy comparing UTC last-write
      // times. Messages fall back to an empty string rather than null, so any non-null result
      // means refuse. A policy that none of these branches settles throws CodeException.
      if (overwritePolicy.IsOverwrite_All_All)
        return null;

      FileInfo fia= new FileInfo(target);
      if (!fia.Exists)
        return null; // OK.

      if (overwritePolicy.IsDoNotOverwrite)
        return (inclFileName ? string.Format(BakExApplication.GetLocStr("Shared_FileName_AlreadyExists"), target) : BakExApplication.GetLocStr("Shared_File_AlreadyExists")) ?? string.Empty;

      if (overwritePolicy.IsOverwrite_Any_Wr)
      {
        if ((fia.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
          return (inclFileName ? string.Format(BakExApplication.GetLocStr("Shared_FileName_IsReadOnly"), target) : BakExApplication.GetLocStr("Shared_File_IsReadOnly")) ?? string.Empty;

        if (overwritePolicy.IsOverwrite_All_Wr)
          return null; // OK.
      }

      if (overwritePolicy.IsOverwrite_Older_Any)
      {
        // The source may be a folder, in which case its time is read through Directory instead of
        // File.
        DateTime dtLasteWriteSrc= isSourceFolder ? Directory.GetLastWriteTimeUtc(source) : File.GetLastWriteTimeUtc(source);
        // Only a target strictly older than the source may be overwritten; equal times refuse.
        if (fia.LastWriteTimeUtc < dtLasteWriteSrc)
          return null; // OK.

        return (inclFileName ? string.Format(BakExApplication.GetLocStr("Shared_FileName_NotOlder"), target, source) : BakExApplication.GetLocStr("Shared_File_NotOlder")) ?? string.Empty;
      }

      throw new CodeException("ABQW");
    }

    #endregion Logger thread.
  }
}
