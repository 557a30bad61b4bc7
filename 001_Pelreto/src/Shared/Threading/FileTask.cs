using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Threading;
using System.Collections.Generic;
using Pelreto.BackupExpert;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.Context;


namespace Pelreto.Shared.Threading
{
  /// <summary>This class is used by utilities to work on a file/folder processing task with the related thread,
  /// which can be stopped if requuested, with the estimation progress in bytes via <see cref="ProgressCurrent"/> and <see cref="ProgressTotal"/> (can be divided if needed).</summary>
  internal class FileTask
  {
    private Task task;
    private Thread thread;
    private volatile bool signalStop;

    /// <summary>This is current file progress - estimation in bytes.</summary>
    internal volatile float ProgressCurrent;

    /// <summary>This is the grand total progress - estimation in bytes.</summary>
    internal volatile float ProgressTotal;

    internal void SetData(Task _task, Thread _thread)
    {
      // SetData may be called only once, on a fresh task that has not been signalled to stop.
      ShipAssert.TestCode(task == null && thread == null && !signalStop, "AAHF");
      // This rule allows at most one of the two; if both are null, IsCompleted throws.
      ShipAssert.TestCode(_task == null || _thread == null, "ABZB"); // Both can be null under some conditions.

      task = _task;
      thread = _thread;
    }

    /// <summary>
    /// Both fields get the same value, so a caller that needs a separate total must set
    /// ProgressTotal afterwards.
    /// </summary>
    internal void SetProgress(float progress)
    {
      ProgressCurrent = progress;
      ProgressTotal = progress;
    }

    /// <summary>The processing task thread should stop ASAP under any conditions, if this value == true.</summary>
    internal bool ShouldStop
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return signalStop; }
    }

    /// <summary>This is a saver checker in case respective code cannot be placed in a loop.<br />
    /// Throws <see cref="UserException"/> if <see cref="ShouldStop"/> == true.</summary>
    internal void ThrowIfStopSignal()
    {
      if (signalStop)
        throw new UserException(BakExApplication.GetLocStr("FileOperationCancelled"));
    }

    /// <summary>This is checker establishing if task has completed, succesfully or not, with or without an exception.</summary>
    internal bool IsCompleted
    {
      get
      {
        // The task takes precedence over the thread; a guarded thread reports completion once it
        // is no longer alive.
        if (task != null)
          return task.IsCompleted;
        else if (thread != null)
          return !thread.IsAlive;
        else
          throw new CodeException("ABZA");
      }
    }

    /// <remarks>The property is read-only. Use <see cref="SetData"/>.</remarks>
    internal Exception Exception
    {
      get
      {
        // For a thread, the exception comes from the guarded-thread table, so only threads started
        // by StartGuardedThread report one.
        if (task != null)
          return task.Exception;
        else if (thread != null)
          return GetGuardedThreadException(thread);
        else
          return null;
      }
    }

    /// <summary>Call this method to request to stop the processing task as soon as possible.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void SignalStop()
    {
      signalStop = true;
    }

    private static readonly object objGuardSync = new object();
    /// <summary>
    /// This table maps a managed thread id to the tick count of its last update and the exception
    /// it threw, which is null while the thread is still running.
    /// </summary>
    private static readonly Dictionary<int, (int msLastUpdate, Exception ex)> dicGuardExByThreadId = new Dictionary<int, (int msLastUpdate, Exception ex)>(511);

    private static void FilterOutOldGuardedExceptions()
    {
      lock (objGuardSync)
      {
        // The table is pruned only once it holds more than 500 entries; the larger it grows, the
        // shorter the age an entry may reach before it is removed.
        int nCount = dicGuardExByThreadId.Count;
        if (nCount <= 500)
          return;

        uint msMaxAge = 0;
        if (nCount <= 1000)
          msMaxAge = 7 * 24 * 60 * 60 * 1000;
        else if (nCount <= 10000)
          msMaxAge = 2 * 24 * 60 * 60 * 1000;
        else if (nCount <= 100000)
          msMaxAge = 4 * 60 * 60 * 1000;
        else
          msMaxAge = 1 * 60 * 60 * 1000;

        int currentTickCount = Environment.TickCount;
        List<int> idsThreads = null;

        // Loop: under ordinary conditions is should not be more than 50-100 threads in the list at the same time, but the `FilterOutOldGuardedExceptions' filters it anyway periodically.
        foreach (KeyValuePair<int, (int msLastUpdate, Exception ex)> kvp in dicGuardExByThreadId)
        {
          // The subtraction is unchecked, so the age stays correct across a TickCount wrap. An
          // entry whose tick is in the future gives a difference near uint.MaxValue, which the
          // upper bound excludes.
          uint diff = unchecked((uint)(currentTickCount - kvp.Value.msLastUpdate));
          if (diff >= msMaxAge && diff <= 4294667295)
          {
            if (idsThreads == null)
              idsThreads = new List<int>(2 + nCount / 2);

            // Keys are collected first and removed after the loop, because removing while
            // enumerating would invalidate the enumerator.
            idsThreads.Add(kvp.Key);
          }
        }

        if (idsThreads != null)
          for (int i = 0; i < idsThreads.Count; i++)
            dicGuardExByThreadId.Remove(idsThreads[i]);
      }
    }

    /// <remarks>For global `client's anonymous method/function/action' this presentation is needed so a `lambda caller' should place try/catch guard code around local context variables this way:  disposables, can-be-closable ( `files' ), networking..</remarks>
    internal static Thread StartGuardedThread(Action action)
    {
      Thread threadNew = new Thread(new ThreadStart(() =>
      {
        // COM is initialised for this thread before the action runs, and it is balanced in the
        // finally block.
        int hrInitCom = Win32.CoInitializeExWrapper(Win32.COINIT.COINIT_MULTITHREADED);

        int idThread = Thread.CurrentThread.ManagedThreadId;

        try
        {
          // The entry is recorded before the action runs, so the thread id has an entry while the
          // thread is alive.
          lock (objGuardSync)
            dicGuardExByThreadId[idThread] = (Environment.TickCount, null);

          action.Invoke();

          // It is OK. Exception was not thrown.
          lock (objGuardSync)
          {
            // A thread that ends normally removes its entry, so GetGuardedThreadException returns
            // null for it.
            dicGuardExByThreadId.Remove(idThread);
            FilterOutOldGuardedExceptions();
          }
        }
        catch (Exception ex)
        {
          // Important client notes:  For global `client's anonymous method/function/action' this presentation is needed so a `lambda caller' should place try/catch guard code
          // around local context variables this way:  disposables, can-be-closable ( `files' ), networking..
          bool bRethrow = Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex);

          // The exception is kept so it can be read after the thread ends; the helper may replace
          // ex before it is stored.
          lock (objGuardSync)
            dicGuardExByThreadId[idThread] = (Environment.TickCount, ex); // An exception was thrown.

          // Rethrowing an exception on a plain thread ends the process unless something else
          // handles it.
          if (bRethrow)
            throw;
        }
        finally
        {
          if (hrInitCom == 0) // Only S_OK is balanced here.
            Win32.CoUninitialize();
        }
      }));

      threadNew.Start();

      return threadNew;
    }

    internal static Exception GetGuardedThreadException(Thread thread)
    {
      // The caller should read the result only after the thread has ended; before that, a running
      // thread shows a null exception.
      DebugAssert.TestCode(thread != null && !thread.IsAlive, "ABYZ");

      if (thread == null)
        return null;

      lock (objGuardSync)
      {
        (int msLastUpdate, Exception ex) val = default;

        // Thread ids can be reused, so a later guarded thread with the same id overwrites this
        // entry.
        if (dicGuardExByThreadId.TryGetValue(thread.ManagedThreadId, out val))
          return val.ex;
      }

      return null;
    }

    internal static void CheckRethrowGuardedThreadException(Thread thread)
    {
      Exception ex = GetGuardedThreadException(thread);
      // The stored exception is thrown again as is, which replaces its original stack trace.
      if (ex != null)
        throw ex;
    }
  }
}
