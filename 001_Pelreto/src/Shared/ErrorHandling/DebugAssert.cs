using System.Diagnostics;

namespace Pelreto.Shared.ErrorHandling
{
  /// <summary>
  /// Checks of debug builds only; the calls are left out of a release build. A failed check never
  /// throws, since the code after many of them handles the case: it is written to the debug output
  /// and stops in an attached debugger.
  /// </summary>
  internal static class DebugAssert
  {
    [Conditional("DEBUG")]
    internal static void TestCode(bool condition, string code = null)
    {
      if (!condition)
      {
        Debug.WriteLine("DebugAssert failed: " + code);
        if (Debugger.IsAttached)
          Debugger.Break();
      }
    }
  }
}
