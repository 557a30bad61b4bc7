/*
 * Holds one process-wide resource lookup delegate, set once through SetLoaderFunc, and resolves
 * names through it, falling back to a default when no loader is set or it returns null.
 */
#region Using directives

using System.Threading;
using System.Runtime.CompilerServices;
using Pelreto.Shared.ErrorHandling;

#endregion

namespace Pelreto.Shared {
  internal static class StringLoader {
    private static LoadString loadString; // WARN: initialization has to be done once, ever!

    /// <summary>
    /// Asserts that no loader was set earlier; the barriers keep the store ordered with surrounding
    /// memory accesses across threads.
    /// </summary>
    internal static void SetLoaderFunc(LoadString _loadString) {
      Thread.MemoryBarrier();

      ShipAssert.TestCode(loadString == null, "AAJG");
      loadString = _loadString;

      Thread.MemoryBarrier();
    }

    internal static bool HasLoader {
      [MethodImpl(MethodImplOptions.AggressiveInlining)]
      get {
        return loadString != null;
      }
    }

    internal delegate string LoadString(string resName);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static string GetString(string resName) {
      return GetString(resName, resName);
    }

    internal static string GetString(string resName, string defaultValue) {
      return loadString?.Invoke(resName) ?? defaultValue;
    }
  }
}
