/*
 * Runs one task action and waits for it as its after-run choice says; the action either queues
 * another backup task or starts a file or program. Each wait loop calls flowCtrl.CheckFlow, so
 * this run's flow control can interrupt the wait. If an action fails, the catch block stops the
 * started task and cancels the queued request so it can't start later, kills any started process,
 * and rethrows. PreProcessSource expands each enabled source path in order and keeps the items
 * that the last path touching them did not subtract. The other methods build tray balloon text,
 * check network-client use against the license, and log each exception object only once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Mail;
using System.Runtime.CompilerServices;
using System.Threading;
using Pelreto.BackupExpert.Data;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;
using Pelreto.Shared.Streaming;

namespace Pelreto.BackupExpert.TaskManagement
{
  internal sealed partial class TaskRun
  {
    // ----------------------------------- RunAction -----------------------------------
    private TaskRun Actual_RunAction(TaskAction action, DateTimePair start, Settings settings)
    {
      // ----------------------------------------------------------------------------- //

      ShipAssert.TestCode(action != null, "AATM");
      // CheckFlow runs before anything is scheduled or started, and again inside every wait loop
      // below.
      flowCtrl.CheckFlow();

      // These locals are declared outside the try block because the catch and finally blocks use
      // tsr, runningAction and proc for cleanup.
      TaskRunStatus status = TaskRunStatus._INVALID;
      TaskRun runningTask = null;
      TaskRun runningAction = null;
      TaskStartRequest tsr = null;
      Process proc = null;

      // ---------------------------------------------------------------------------- //

      try
      {
        if (action.ActionType == TaskAction.ActType.Task)
        {
          // A null request means nothing was queued, so the action ends at once with no run. The
          // last argument is true only when this task's DateAndTime setting is ForceFirstOnAll.
          tsr = TaskManager.TryScheduleTaskAction(this, out status, out runningTask,
            action, start, BakTask.DateAndTime == TaskAction.DtChoice.ForceFirstOnAll);
          if (tsr == null)
            return null;

          // When the target task is idle, the scheduler is woken now so the queued request can
          // start.
          if (status == TaskRunStatus.NotRunning)
            TaskManager.CheckAndStartScheduledTasks();

          if (runningTask != null)
          {
            if (action.BeforeRun == TaskAction.PreChoice.IfRunning_StopAndRestart
              || action.BeforeRun == TaskAction.PreChoice.IfRunning_StopAndDontRestart)
            {
              // A wait of 0 means the stop request is sent without waiting for the task to end.
              TaskManager.StopTask(action.TaskId, runningTask.StartIdLo, runningTask.StartIdHi, 0);
            }
            else if (action.BeforeRun == TaskAction.PreChoice.IfRunning_WaitAndRestart
              || action.BeforeRun == TaskAction.PreChoice.IfRunning_WaitAndDontRestart)
            {
              // Polls every 25 ms until the running instance reports it has stopped or its thread
              // has ended.
              while (true)
              {
                flowCtrl.CheckFlow();
                if (runningTask.IsStopped || runningTask.ParentThread == null || !runningTask.ParentThread.IsAlive)
                  break;
                Thread.Sleep(25);
              }
            }

            // When the target was already running, the scheduler is woken only after that instance
            // was stopped or has finished.
            if (status != TaskRunStatus.NotRunning)
              TaskManager.CheckAndStartScheduledTasks();
          }
        }
        else if (action.ActionType == TaskAction.ActType.File || action.ActionType == TaskAction.ActType.Exe)
        {
          // An empty command stays empty. Otherwise wildcard parts are resolved against the start
          // time and the drive list.
          string actCmd = string.IsNullOrEmpty(action.Command) ? string.Empty
            : WildPath.ResolveSingleWildPath(action.Command, start, Drives, settings, Pelreto.Shared.Context.FilePos.None);
          ProcessStartInfo psi = null;
          if (action.ActionType == TaskAction.ActType.File)
          {
            psi = new ProcessStartInfo(actCmd);
            psi.UseShellExecute = true;  // to support non-executable files
            psi.Verb = "open";
          }
          else if (action.ActionType == TaskAction.ActType.Exe)
          {
            psi = new ProcessStartInfo(actCmd, action.Arguments);
            psi.UseShellExecute = false;  // to support env variables
          }
          else
            throw new CodeException("AATL");

          // Env Variables
          if (!string.IsNullOrEmpty(action.EnvVariables))
          {
            // Parses one NAME=value entry per line, with CR, LF or CRLF line ends. For example
            // "A=1\r\nB=2" adds A="1" and B="2". Leading blanks are trimmed. A line without '='
            // becomes a name with an empty value, and blank lines add nothing.
            string strEnvVars = action.EnvVariables;
            int idxStart = 0;
            for (int i = 0; i <= strEnvVars.Length; ++i)
            {
              // The loop runs one step past the end and reads a virtual '\n' there, so the last
              // line is added even without a trailing line break.
              char ch = i < strEnvVars.Length ? strEnvVars[i] : '\n';
              if (ch == '^')  // line continuation marker
              {
                // '^' makes the loop skip the next character, or a whole CRLF, so the line break
                // after it does not end the entry. The marker and the skipped break stay part of
                // the value.
                ++i;
                if (i + 1 < strEnvVars.Length && strEnvVars[i] == '\r' && strEnvVars[i + 1] == '\n')
                  ++i;
              }
              else if (ch == '\r' || ch == '\n')
              {
                string strValue = strEnvVars.Substring(idxStart, i - idxStart).TrimStart();
                int idxEqu = strValue.IndexOf('=');
                if (idxEqu < 0)
                  idxEqu = strValue.Length;
                string strVar = strValue.Substring(0, idxEqu);
                string strVal = idxEqu < strValue.Length ? strValue.Substring(idxEqu + 1) : string.Empty;
                if (!string.IsNullOrEmpty(strVar))
                  psi.Environment.Add(strVar, strVal);
                // For CRLF the '\n' is consumed here, so it is not read as a second, empty line.
                if (ch == '\r' && i + 1 < strEnvVars.Length && strEnvVars[i + 1] == '\n')
                  ++i;
                idxStart = i + 1;
              }
            }
          }

          // User credentials
          if (!string.IsNullOrEmpty(action.UserName))
          {
            psi.UserName = action.UserName;               //Server\UserName
            psi.PasswordInClearText = action.UserPassword;
          }

          // Start process
          proc = Process.Start(psi);
          // Process.Start returns null when no new process is created; in that case, as with
          // DontWait, there is nothing to wait for.
          if (action.AfterRun == TaskAction.PostChoice.DontWait || proc == null)
            return null;
        }
        else
          throw new CodeException("AATK");

        // -------------------------------------- //

        long maxTimeMs = checked((action.MaxRunTime.Ticks + 5000L/*round up ms*/) / TimeSpan.TicksPerMillisecond);
        // maxTimeMs rounds MaxRunTime to the nearest millisecond: 12,345 ticks give 1 ms and
        // 15,000 ticks give 2 ms. actionStartMs stays 0 until the first poll, which marks the
        // clock as not yet started.
        long actionStartMs = 0;
        long remainingTimeMs = maxTimeMs;  // could be negative too
        // Only these two after-run choices apply a time limit. Every other choice waits with no
        // limit until the action ends.
        bool waitMaxTimeAndStopOrIgnore
          = (action.AfterRun == TaskAction.PostChoice.WaitMaxTimeAndStop
          || action.AfterRun == TaskAction.PostChoice.WaitMaxTimeAndIgnore);

        while (true)
        {
          flowCtrl.CheckFlow();

          // Check cancelled
          if (action.ActionType == TaskAction.ActType.Task && tsr.WasCancelled)
            return null;

          // Wait
          int iSleepMs = remainingTimeMs > 70 ? 50 : 10;
          // Sleeps in 50 ms steps while more than 70 ms remain, then in 10 ms steps so the limit
          // is hit more closely.
          if (action.ActionType == TaskAction.ActType.Task)
          {
            if (runningAction != null && runningAction.ParentThread != null)
            {
              // Join returns as soon as the child thread ends, so the loop doesn't sleep the full
              // step after the task has finished.
              if (runningAction.ParentThread.Join(iSleepMs))
              {
                // ensures we see everything from the thread
                Thread.MemoryBarrier();
              }
            }
            else
              Thread.Sleep(iSleepMs);

            if (runningAction == null)
            {
              // TaskStarted stays null until the scheduler starts the queued request. The continue
              // skips the time check, so the time limit only starts counting once the task is
              // running.
              runningAction = tsr.TaskStarted;
              if (runningAction == null)
              {
                TaskManager.CheckAndStartScheduledTasks();
                continue;  // wait even if it still has remainingTimeMs
              }
            }

            // For Task actions, DontWait still waits until the child run exists and then returns
            // it.
            if (action.AfterRun == TaskAction.PostChoice.DontWait)
              return runningAction;

            if (runningAction.IsStopped || runningAction.ParentThread == null
              || !runningAction.ParentThread.IsAlive)
            {
              return runningAction;
            }
          }
          else  // if (action.ActionType == TaskAction.ActType.Exe || action.ActionType == TaskAction.ActType.File)
          {
            // WaitForExit returns true once the process has exited. runningAction is always null
            // for file and program actions.
            if (proc.WaitForExit(iSleepMs))
              return runningAction;
          }

          // Wait max time
          if (waitMaxTimeAndStopOrIgnore)
          {
            if (actionStartMs == 0)
            {
              // The first pass only records the start time. A tick count of 0 would look unset, so
              // it is changed to 1.
              actionStartMs = Util.GetTickCount64();  // don't include time for starting thread or process
              if (actionStartMs == 0)
                actionStartMs = 1;
            }
            else
            {
              // For example, a 5000 ms limit that started at tick 100000 and is checked at tick
              // 105020 gives -20, which ends the loop.
              remainingTimeMs = maxTimeMs - (Util.GetTickCount64() - actionStartMs);
              if (remainingTimeMs < 0)
                break;
            }
          }
        }

        // Wait max time error
        if (action.AfterRun == TaskAction.PostChoice.WaitMaxTimeAndStop)
        {
          // WaitMaxTimeAndStop stops the child task, or kills the process, and waits up to 60 s
          // for it to end. WaitMaxTimeAndIgnore leaves it running.
          if (action.ActionType == TaskAction.ActType.Task)
            TaskManager.StopTask(action.TaskId, runningAction.StartIdLo, runningAction.StartIdHi, msWait: 60000);
          else  // if (action.ActionType == TaskAction.ActType.Exe || action.ActionType == TaskAction.ActType.File)
          {
            proc.Kill();
            proc.WaitForExit(milliseconds: 60000);
          }
        }

        return runningAction;
      }
      catch (Exception ex)
      {
        CheckLogException(ex);  // final place to intercept the exception
        // Cleanup runs in this order: stop the started task or child run, cancel the request so
        // the scheduler won't start it later, then kill the process.
        tsr?.TaskStarted?.RequestStop();
        runningAction?.RequestStop();
        tsr?.SetWasCancelled();
        proc?.Kill();
        throw;
      }
      finally
      {
        // Note: these might not run for a fake or custom ThreadAbortException

        // Dispose
        Util.SafeDispose(ref proc);
      }
    }

    // ---------------------- PreProcessSources ---------------------- //

    internal static List<PelretoItemInfo> PreProcessSource(Settings settings,
      BackupTask task, BackupSource source, DateTimePair start)
    {
      // A throwaway TaskRun with the current time and maximal start ids gives access to the
      // instance method and its flow control, settings and drives.
      TaskRun run = new TaskRun(settings, task, DateTimePair.Now, false, ulong.MaxValue, ulong.MaxValue);
      (List<PelretoItemInfo> lstTopItems, _) = run.PreProcessSource(source, start);
      return lstTopItems;
    }

    /// <summary>
    /// Returns the kept top-level items sorted by length, plus the end index of the path part
    /// shared by all additive source paths. That index is 0 when no additive path matched anything.
    /// </summary>
    private (List<PelretoItemInfo> lstTopItems, int indexOfCommonPathEnd) PreProcessSource(
      BackupSource source, DateTimePair start)
    {
      flowCtrl.CheckFlow();

      var puSource = PathUtils.Windows;
      var lstNewItems = new List<PelretoItemInfo>(1024 * 16);
      // Maps each item to true when included and false when subtracted. Because later paths
      // overwrite the flag, path order matters: an item added, then subtracted, then added again
      // ends up included.
      var dicAllNewItems = new Dictionary<PelretoItemInfo, bool>(
        1024 * 16, PelretoItemInfoComparer.Singleton);  // Bool value: false = Subtracted
      // This stays -1 until the first additive path produces items.
      int indexOfCommonPathEnd = -1;
      string strCommonPath = null;

      for (int i = 0; i < source.Paths.Length; ++i)
      {
        flowCtrl.CheckFlow();

        SourcePath sp = source.Paths[i];
        if (!sp.Enabled)
          continue;

        lstNewItems.Clear();
        string spPath = sp.BuildFullPath();
        int targetIndexOfCommonPathEnd = WildPath.ProcessWildPath(
          puSource, this.flowCtrl, spPath, sp.Subfolders, sp.Subfolders, sp.Subfolders, start, Drives, settings,
          lstNewItems, Pelreto.Shared.Context.FilePos.None);
        // Paths that match nothing are skipped and do not narrow the common path.
        if (lstNewItems.Count <= 0)
          continue;

        if (!sp.Subtractive)
        {
          ShipAssert.TestCode(targetIndexOfCommonPathEnd >= 0, "AATJ");

          // Update indexOfCommonPathEnd and strCommonPath
          if (indexOfCommonPathEnd < 0)
          {
            // The first additive path sets the reference path from its first item. Later additive
            // paths shrink the index to the length their first item shares with that reference,
            // capped by the smaller of the two indexes.
            indexOfCommonPathEnd = targetIndexOfCommonPathEnd;
            strCommonPath = lstNewItems[0].FullPath;
          }
          else if (strCommonPath != null && lstNewItems.Count > 0)
          {
            indexOfCommonPathEnd = puSource.CommonPathLen(strCommonPath, lstNewItems[0].FullPath,
              Math.Min(indexOfCommonPathEnd, targetIndexOfCommonPathEnd));
          }
        }

        // Decide whether to scan folders
        bool targetBoolValue = !sp.Subtractive;
        // Additive paths always record folders. Subtractive paths remove folders only when they
        // recurse with the pattern "*" or "*.*", so a subtractive "*.tmp" removes only files.
        bool prescanFolders = !sp.Subtractive
          || (sp.Subfolders
            && (string.Equals(sp.FilePattern, "*", puSource.Comparison)
            || string.Equals(sp.FilePattern, "*.*", puSource.Comparison)));

        // Update the common collection
        for (int k = 0; k < lstNewItems.Count; ++k)
        {
          PelretoItemInfo newItem = lstNewItems[k];  // we don't dispose this here because it might move to dicAllNewItems
          if (!newItem.IsFile && !prescanFolders)
            continue;
          dicAllNewItems[newItem] = targetBoolValue;  // overwrite existing key/value pair
        }
      }

      flowCtrl.CheckFlow();

      // Filter included items for deletion problem when paths like "*" and "*p*" are included in the same source
      List<PelretoItemInfo> lstTopItems = new List<PelretoItemInfo>(dicAllNewItems.Count);
      // Subtracted entries are dropped here. Items that were never added don't appear at all.
      foreach (var kvp in dicAllNewItems)
      {
        if (kvp.Value)  // if newItem was not subtracted
          lstTopItems.Add(kvp.Key);  // will also be used later for backup and deletion
      }

      // Sort the source list by Length
      lstTopItems.Sort(PelretoItemInfo.ComparisonByLen);  // optional in terms of deletion
      flowCtrl.CheckFlow();

      // Max maps the unset value -1 to 0.
      return (lstTopItems, Math.Max(indexOfCommonPathEnd, 0));
    }

    private static void ShowTaskNotification(BackupTask bakTask, string strNotification,
      bool started, bool success, Exception exception)
    {
      // Builds the balloon text and puts the error cause in front, then hands it to the tray
      // icon's balloon.
      string strBubble = started ? string.Format(BakExApplication.GetLocStr("TaskMgr_msgStarted"), bakTask.Name)
        : strNotification;

      // A single wrapped exception is unwrapped so the type checks below see the real cause.
      if (exception is AggregateException aggrEx && aggrEx.InnerExceptions != null
        && aggrEx.InnerExceptions.Count == 1)
      {
        exception = aggrEx.InnerExceptions[0];
      }
      // Access errors are detected up to two levels deep, and the localized hint is put before the
      // text. Only UserException and ContentException show their own message; any other exception
      // leaves the text unchanged.
      if (exception is UnauthorizedAccessException || exception?.InnerException is UnauthorizedAccessException
        || exception?.InnerException?.InnerException is UnauthorizedAccessException)
      {
        strBubble = BakExApplication.GetLocStr("App_errUnauthorizedPostfix") + "\r\n" + strBubble;
      }
      else if (exception is UserException || exception is ContentException)
        strBubble = exception.Message + "\r\n" + strBubble;

      // The main window owns the tray icon; the text is posted to the thread that owns the window.
      UiUtil.SafeGetDispatcher(null).InvokeAsync(() => (System.Windows.Application.Current?.MainWindow as MainWindow)?.ShowSysTrayBalloon(strBubble, success));
    }

    private void ObserveAndCheckNetworkClients(List<PelretoItemInfo> lstNewItems)
    {
      // License check is not in UpdateEnviroment() because Pro users may change network client count at any time

      long netClientsRequired = NetworkClientsObserver.ObserveUsedPaths(lstNewItems);
      // A missing license is reported the same way as exceeding the allowed count.
      if (this.License == null)
        throw new UserException(BakExApplication.GetLocStr("TaskMgr_errTooManyNetworkClients_Error"));

      long netClientsLicensed = License.NetClients;
      // For an over-limit count, tolerance shrinks as the license grows: up to 5 licenses may be
      // exceeded up to 5 times, up to 10 up to 4 times, up to 20 up to 3 times, and larger
      // licenses up to twice. For example, 4 licensed and 15 required only warns, while 21
      // required fails. With 0 licensed, any use fails.
      if (netClientsRequired <= netClientsLicensed)
        return;

      // The cap keeps the multiplication by 5 below within the range of long.
      netClientsLicensed = Math.Min(netClientsLicensed, 36028797018963967L);  // avoid overflow and incorrect calculation
      bool tmpError = false;
      if (netClientsLicensed <= 5 && netClientsRequired > netClientsLicensed * 5)
        tmpError = true;
      else if (netClientsLicensed <= 10 && netClientsRequired > netClientsLicensed * 4)
        tmpError = true;
      else if (netClientsLicensed <= 20 && netClientsRequired > netClientsLicensed * 3)
        tmpError = true;
      else if (netClientsRequired > netClientsLicensed * 2)
        tmpError = true;

      if (tmpError)
        throw new UserException(BakExApplication.GetLocStr("TaskMgr_errTooManyNetworkClients_Error"));

      // Within the allowed excess, the warning is logged only once per run.
      if (!this.hasWarnedNet)
      {
        this.hasWarnedNet = true;
        this.Log?.AddResWarning("TaskMgr_errTooManyNetworkClients_Warning");
      }
    }

    private void CheckLogException(Exception ex)
    {
      // Every exception is reported, even when it was logged before.
      BakExWeb.SafeReportException(ex, false);

      // Log
      if (settings.LogDetailedErrorInfo && !object.ReferenceEquals(ex, exPrevLogged))
      {
        // The same exception object is rethrown through several catch blocks, so remembering it
        // keeps it from being logged twice.
        exPrevLogged = ex;
        if (this.Log != null && this.Log.IsEnabled)
        {
          bool verbose = settings.VerboseErrorInfo;
          // Verbose mode logs the full ToString output, including the stack trace; otherwise only
          // the message. Without an enabled run log, the exception goes to TaskManager instead.
          this.Log.AddError(verbose ? ex.ToString() : ex.Message);
        }
        else
          TaskManager.CheckLogException(ex);  // optional logging
      }
    }

    // Callbacks must be fast as they are called very many times in a row

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void DebugOnly_AddLogVerbose(string text, object arg0 = null, object arg1 = null, object arg2 = null)
    {
    }
  }
}
