/*
 * Holds one process-wide delegate that maps a resource name to text, and returns a fallback when
 * no delegate is set or when it yields null.
 */
using System.Threading;
using System.Runtime.CompilerServices;

using Pelreto.Shared.ErrorHandling;

namespace Pelreto.Shared {
  internal static class StringLoader {
    internal delegate string LoadString(string resName);
    private static LoadString loadString;

    /// <summary>
    /// Meant to be set once: the assertion tests that no loader exists yet, and the barriers around
    /// the write publish it to other threads.
    /// </summary>
    internal static void SetLoaderFunc(LoadString _loadString) {
      Thread.MemoryBarrier();
      ShipAssert.TestCode(StringLoader.loadString==null, "AAJG");
      StringLoader.loadString=_loadString;
      Thread.MemoryBarrier();
    }

    internal static bool HasLoader {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get { return StringLoader.loadString!=null; }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static string GetString(string resName) {
      // Uses the resource name itself as the fallback text.
      return GetString(resName, resName);
    }

    internal static string GetString(string resName, string defaultValue) {
      return StringLoader.loadString?.Invoke(resName) ?? defaultValue;
    }
  }
}
