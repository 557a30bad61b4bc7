/*
 * Waits on a Mutex when created through Enter and hands it to Util.SafeReleaseMutex on Dispose,
 * for use in a using block. A failed wait throws a UserException whose resource id is the given
 * message.
 */
using Pelreto.Shared.ErrorHandling;
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Pelreto.Shared.Threading
{
  internal struct ScopedMutex : IDisposable
  {
    private Mutex mutex;

    private ScopedMutex(Mutex _mutex, string _errorMessage)
    {
      mutex = _mutex;

      if (!mutex.WaitOne())
        throw new UserException(_errorMessage);
    }

    private ScopedMutex(Mutex _mutex, int _msTimeout, string _errorMessage)
    {
      mutex = _mutex;

      // WaitOne returns false when the timeout passes, so only this timed form throws for a plain
      // timeout.
      if (!mutex.WaitOne(_msTimeout))
        throw new UserException(_errorMessage);
    }

    internal bool IsNull
    {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return mutex == null; }
    }

    public void Dispose()
    {
      Util.SafeReleaseMutex(ref mutex);
    }

    internal static ScopedMutex Enter(Mutex _mutex, string _errorMessage)
    {
      ShipAssert.TestCode(_mutex != null, "AAMH");
      return new ScopedMutex(_mutex, _errorMessage);
    }

    internal static ScopedMutex Enter(Mutex _mutex, int _msTimeout, string _errorMessage)
    {
      ShipAssert.TestCode(_mutex != null, "AAMG");
      return new ScopedMutex(_mutex, _msTimeout, _errorMessage);
    }
  }
}
