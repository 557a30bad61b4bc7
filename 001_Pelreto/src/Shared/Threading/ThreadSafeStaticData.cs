/*
 * Lazily creates one shared instance per reference type T. The generic Helper<T> class gives each
 * T its own static slot, while all types share one lock for publishing.
 */
using Pelreto.Shared.ErrorHandling;
using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Pelreto.Shared.Threading
{
  /// <summary>This is thread safe while being used from multiple threads.<br />
  /// <see langword="await"/> can be used safely with this. Enjoy.</summary>
  internal static class ThreadSafeStaticData
  {
    private static class SyncHelper
    {
      internal static readonly object SyncObj = new object();
    }

    internal delegate T DlgCreateInstance<out T>();

    private static class Helper<T>
      where T : class
    {
      private static volatile T staticVolatileSingleton;

      internal static T GetInstance(DlgCreateInstance<T> dlgCreateInstance)
      {
        // Step #1:

        Thread.MemoryBarrier();

        T instance = staticVolatileSingleton;
        // With no instance and no factory, the result is null. The factory runs outside the lock,
        // so racing threads may each create one; only the first stored value is kept and returned
        // to all of them.
        if ((object)instance == null && dlgCreateInstance != null)
        {
          // Step #2:

          instance = dlgCreateInstance();
          lock (SyncHelper.SyncObj)
          {
            // A null factory result is stored but still counts as missing, so the next call runs
            // the factory again.
            if ((object)staticVolatileSingleton == null)
            {
              Thread.MemoryBarrier();
              staticVolatileSingleton = instance;
            }
            else
            {
              Thread.MemoryBarrier();
              instance = staticVolatileSingleton;
            }
          }
        }

        // Step #3:
        
        Thread.MemoryBarrier();

        return instance;
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static T GetInstance<T>(DlgCreateInstance<T> dlgCreateInstance)
      where T : class
    {
      return Helper<T>.GetInstance(dlgCreateInstance);
    }
  }
}
