/*
 * Coordinates cooperative stop, pause, slow-down and cancellation for long-running work:
 * controlling code calls SetStop, SetPause, SetResume or SetSlow, and worker code calls CheckFlow
 * at convenient points, where it blocks, yields or throws according to the current flags. The
 * flags live in one volatile byte that is written under flagLock and read without locking through
 * Flags snapshots. DoWithToken lets one caller at a time attach a CancellationToken that CheckFlow
 * also honors, and it restores the previous token afterwards. The class also counts exceptions
 * routed through HandleException and passes them to an optional delegate.
 */
using System;
using System.Threading;
using System.Runtime.CompilerServices;

using Pelreto.Shared.FileSystem;
using Pelreto.Shared.ErrorHandling;

namespace Pelreto.Shared {
  internal class FlowController {
    /// <summary>
    /// Bit values, so several states combine in one byte; Token only marks that the token field
    /// currently holds a caller's token.
    /// </summary>
    internal enum FlagIds: byte {
      None  =0x00,
      Stop  =0x01,
      Pause =0x02,
      Slow  =0x04,
      Token =0x08,
    }

    /// <summary>
    /// Immutable snapshot of the flag byte taken once, so a series of checks on it agree even while
    /// other threads change the live field.
    /// </summary>
    internal struct Flags {
      private readonly FlagIds flagIds;

      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      internal Flags(FlagIds _flagIds) {
        this.flagIds=_flagIds;
      }

      internal bool HasAnyFlags {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { return this.flagIds!=default(FlagIds); }
      }

      internal bool ShouldPause {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { return (this.flagIds&FlagIds.Pause)!=FlagIds.None; }
      }

      internal bool ShouldStop {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { return (this.flagIds&FlagIds.Stop)!=FlagIds.None; }
      }

      internal bool ShouldSlow {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { return (this.flagIds&FlagIds.Slow)!=FlagIds.None; }
      }

      internal bool HasToken {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get { return (this.flagIds&FlagIds.Token)!=FlagIds.None; }
      }
    }

    internal readonly IoRetryTimer IoRetryTimer;
    private CancellationToken token;
    /// <summary>
    /// Volatile so that CheckFlow's unlocked read sees writes made under flagLock on other threads.
    /// </summary>
    private volatile FlagIds flagIds;
    /// <summary>
    /// Call count used only by the Slow path, to yield on every fourth pass.
    /// </summary>
    private volatile uint counter;
    /// <summary>
    /// Number of callers inside DoWithToken; any value above 1 means a second entrant, which is
    /// refused.
    /// </summary>
    private volatile int inTempToken;
    private readonly object flagLock = new object();

    private readonly Func<Exception, Exception, object, bool> dlgExHandler;
    private long exceptionCount;

    internal readonly DriveScanner.LazyResult<DriveScanner.Result> LazyDrives;

    internal event EventHandler Paused, Resumed, Stopping;

    internal FlowController(IoRetryTimer _ioRetryTimer, Func<Exception, Exception, object, bool> _dlgExHandler) {
      this.IoRetryTimer=_ioRetryTimer;
      this.token=default(CancellationToken);
      this.flagIds=default(FlagIds);
      this.counter=default(uint);
      this.inTempToken=default(int);
      this.LazyDrives=DriveScanner.BuildLazyResult(0);
      this.dlgExHandler=_dlgExHandler;
      this.exceptionCount=0;
    }

    internal long ExceptionCount {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return Interlocked.Read(ref this.exceptionCount); }
    }

    /// <summary>
    /// Every call is counted, whether or not a handler exists; with no handler the result is false,
    /// otherwise the delegate's answer is passed back unchanged.
    /// </summary>
    internal bool HandleException(Exception exOriginal, Exception exInterpreted, object context) {
      Interlocked.Increment(ref this.exceptionCount);
      if(this.dlgExHandler==null) {
        return false;
      }
      return this.dlgExHandler(exOriginal, exInterpreted, context);
    }

    internal Flags CurrentFlags {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return new Flags(this.flagIds); }
    }

    internal void SetStop() {
      // Clearing Pause at the same time releases a worker waiting in the pause loop, so on its
      // next poll it reaches the Stop check instead of staying paused. No method here clears Stop,
      // and once it is set the other setters return early.
      lock(this.flagLock) { this.flagIds=(this.flagIds|FlagIds.Stop)&(~FlagIds.Pause); }
    }

    internal void SetPause() {
      Flags _curFlags = this.CurrentFlags;
      // Reads a snapshot first, so the lock is skipped when there is nothing to change.
      if(_curFlags.ShouldStop || _curFlags.ShouldPause) {
        return;
      }
      lock(this.flagLock) { this.flagIds|=FlagIds.Pause; }
    }

    internal void SetResume() {
      Flags _curFlags = this.CurrentFlags;
      if(_curFlags.ShouldStop || !_curFlags.ShouldPause) {
        return;
      }
      lock(this.flagLock) { this.flagIds&=(~FlagIds.Pause); }
    }

    internal void SetSlow() {
      Flags _curFlags = this.CurrentFlags;
      if(_curFlags.ShouldStop || _curFlags.ShouldSlow) {
        return;
      }
      lock(this.flagLock) { this.flagIds|=FlagIds.Slow; }
    }

    private void SetToken(CancellationToken _token) {
      Flags _curFlags = this.CurrentFlags;
      ShipAssert.TestCode(!_curFlags.HasToken, "ABTM");
      if(_curFlags.ShouldStop || _curFlags.HasToken) {
        return;
      }
      this.token=_token;
      lock(this.flagLock) { this.flagIds|=FlagIds.Token; }
    }

    /// <summary>
    /// Runs the action with _token attached, and calls CheckFlow before and after it so a stop,
    /// pause or cancellation is seen at both boundaries. Increment returns 1 only for a lone
    /// caller; a second concurrent or nested call gets 2 and throws, and its finally only undoes
    /// its own increment. The entered caller clears Token and restores the earlier token before it
    /// decrements, so the next entrant starts from the prior state.
    /// </summary>
    internal void DoWithToken(CancellationToken _token, Action _action) {
      CancellationToken _savedToken = default(CancellationToken);
      bool _entered = false;
      try {
        if(Interlocked.Increment(ref this.inTempToken)!=1) {
          throw new CodeException("ABTL");
        }
        _entered=true;
        _savedToken=this.token;
        this.SetToken(_token);
        this.CheckFlow();
        _action();
        this.CheckFlow();
      } finally {
        try {
          // A refused entrant set no token, so it leaves the running caller's token in place.
          if(_entered) {
            lock(this.flagLock) { this.flagIds&=(~FlagIds.Token); }
            this.token=_savedToken;
          }
        } finally {
          Interlocked.Decrement(ref this.inTempToken);
        }
      }
    }

    /// <summary>
    /// Same protocol as the Action overload; the function's result is returned only when neither
    /// CheckFlow call throws.
    /// </summary>
    internal T DoWithToken<T>(CancellationToken _token, Func<T> _func) {
      CancellationToken _savedToken = default(CancellationToken);
      bool _entered = false;
      try {
        if(Interlocked.Increment(ref this.inTempToken)!=1) {
          throw new CodeException("ABTK");
        }
        _entered=true;
        _savedToken=this.token;
        this.SetToken(_token);
        this.CheckFlow();
        T _result = _func();
        this.CheckFlow();
        return _result;
      } finally {
        try {
          // A refused entrant set no token, so it leaves the running caller's token in place.
          if(_entered) {
            lock(this.flagLock) { this.flagIds&=(~FlagIds.Token); }
            this.token=_savedToken;
          }
        } finally {
          Interlocked.Decrement(ref this.inTempToken);
        }
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void CheckFlow() {
      // Fast path: a single volatile read when no flag is set, which keeps the loop out of line.
      if(this.flagIds!=FlagIds.None) {
        this._CheckFlow();
      }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void _CheckFlow() {
      bool notifiedPause = false;
      Flags flags;
      for(;;) {
        flags=this.CurrentFlags;
        if(flags.ShouldStop) {
          this.Stopping?.Invoke(this, null);
          throw new PelretoTaskAbortException();
        }
        if(flags.HasToken && this.token.CanBeCanceled) {
          this.token.ThrowIfCancellationRequested();
        }
        if(!flags.ShouldPause) {
          break;
        }
        if(!notifiedPause) {
          this.Paused?.Invoke(this, null);
          notifiedPause=true;
        }
        Thread.Sleep(100);
      }
      if(notifiedPause) {
        notifiedPause=false;
        this.Resumed?.Invoke(this, null);
      }
      if(flags.ShouldSlow) {
        // Yields the time slice on every fourth call: counter values 0, 4 and 8 trigger Sleep(0),
        // while 1 to 3 do not.
        if(((this.counter++)&0x3)==0) {
          Thread.Sleep(0);
        }
      }
    }
  }
}
