/*
 * Implements a non-reentrant lock by polling. Enter and TryEnter briefly take the object's
 * monitor, set the bLock flag if it is clear, and otherwise sleep and retry. A Helper value
 * carries ownership, and its Dispose clears the flag and calls the optional ISyncPage.RestorePage.
 * The iLevel counter also counts helpers that are still waiting, and Dispose decrements it.
 */
using System;
using Pelreto.Shared.ErrorHandling;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Pelreto.Shared.Threading
{
  /// <summary>Finegrined <see langword="lock"/> statement and <see cref="Monitor"/> class.</summary>
  internal sealed class MtCriticalSection
  {
    /// <summary>Using-statement helper class.</summary>
    internal struct Helper : IDisposable
    {
      /// <summary>Shared critical section.</summary>
      internal volatile MtCriticalSection mtcs;

      /// <summary>Critical section: level supporter.</summary>
      internal volatile MtCriticalSection mtcsLevel;

      /// <summary>Set and reset, when helper entering and exiting, respectively.</summary>
      internal bool HasEntered
      {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { return !(mtcs is null); }
      }

      /// <summary>
      /// Can be called on a helper that never entered or was already disposed. Both fields are
      /// cleared before use, so a second Dispose on the same variable neither decrements iLevel
      /// again nor releases the lock twice.
      /// </summary>
      public void Dispose()
      {
        MtCriticalSection mtcsCached = null;

        try
        {
          MtCriticalSection mtcsLevelCached = mtcsLevel;
          mtcsLevel = null;
          if (!(mtcsLevelCached is null))
            Interlocked.Decrement(ref mtcsLevelCached.iLevel);

          mtcsCached = mtcs;
          mtcs = null;
          if (!(mtcsCached is null))
          {
            lock (mtcsCached)
              mtcsCached.bLock = false;

            if (!(mtcsCached.page is null))
              mtcsCached.page.RestorePage();

            // Nulling the local marks the release as done, so the finally block does not repeat
            // it. If RestorePage throws, the finally block clears the flag again and calls the
            // restore once more.
            mtcsCached = null;
          }
        }
        finally
        {
          if (!(mtcsCached is null))
          {
            lock (mtcsCached)
              mtcsCached.bLock = false;

            if (!(mtcsCached.page is null))
              mtcsCached.page.RestorePage();
          }

          mtcs = null;
        }
      }
    }

    private volatile bool bLock;

    private int iLevel;

    private readonly ISyncPage page;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal MtCriticalSection(ISyncPage _page = null)
    {
      this.page = _page;
    }

    internal bool IsAvailable
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get
      {
        lock (this)
          return !bLock;
      }
    }

    internal Helper Enter(ref Helper helper)
    {
      if (helper.HasEntered)
        throw new CodeException("AAME");

      // This count is taken before waiting and is undone only by Dispose on the returned helper.
      Interlocked.Increment(ref iLevel);
      helper.mtcsLevel = this;

      while (true)
      {
        lock (this)
        {
          if (!bLock)
          {
            try
            {
              helper.mtcs = this;
              bLock = true;
              return helper;
            }
            catch (Exception)
            {
              helper.mtcs = null;
              bLock = false;
              throw;
            }
          };
        }

        // Polls every millisecond instead of blocking on the monitor, so a waiting thread never
        // holds the monitor.
        Thread.Sleep(1);
      }
    }

    internal Helper TryEnter(ref Helper helper, int msTimeout)
    {
      if (helper.HasEntered)
        throw new CodeException("AAMD");

      int iLevelNew = Interlocked.Increment(ref iLevel);
      helper.mtcsLevel = this;

      // If any other helper is already counted, whether holding or waiting, the call makes a
      // single attempt and does not wait.
      if (iLevelNew > 1)
        msTimeout = 0;

      bool bStarted = false;
      uint msStart = 0;

      while (true)
      {
        lock (this)
        {
          if (!bLock)
          {
            try
            {
              helper.mtcs = this;
              bLock = true;
              return helper;
            }
            catch (Exception)
            {
              helper.mtcs = null;
              bLock = false;
              throw;
            }
          }
        }

        if (!bStarted)
        {
          if (msTimeout <= 0)
            break;

          msStart = unchecked((uint)Environment.TickCount);
          bStarted = true;
        }
        else
        {
          // Elapsed time uses unsigned wrap-around arithmetic: a start of 2147483640 and a current
          // tick of -2147483646 give 10 ms.
          int msPassed = unchecked(Environment.TickCount - (int)msStart);

          if (unchecked((uint)msPassed) >= unchecked((uint)msTimeout))
            break;
        }

        Thread.Sleep(5);
      }

      // This point is reached only after a timeout. The returned helper has HasEntered false but
      // still holds an iLevel count, so it must be disposed too.
      if (helper.HasEntered)
        throw new CodeException("AAMC");

      return helper;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal Helper Enter() { Helper helper = new Helper(); return Enter(ref helper); }
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal Helper TryEnter(int msTimeout) { Helper helper = new Helper(); return TryEnter(ref helper, msTimeout); }

    internal interface ISyncPage
    {
      void RestorePage();
    }
  }
}
