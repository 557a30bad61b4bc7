using System.Diagnostics;

namespace Pelreto.Shared.ErrorHandling
{
  /// <summary>Checks of debug builds only: the calls are left out of a release build, so it never throws there.</summary>
  internal static class DebugAssert
  {
    [Conditional("DEBUG")]
    internal static void TestCode(bool condition, string code = null)
    {
      if (!condition)
        throw new CodeException(code);
    }
  }
}
