using System.Runtime.CompilerServices;
using Pelreto.Shared.Context;

namespace Pelreto.Shared.ErrorHandling
{
  /// <summary>Checks that stay in every build; a failed check throws.</summary>
  internal static class ShipAssert
  {
    /// <summary>A broken rule of the program itself: throws CodeException with the check's code.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void TestCode(bool condition, string code = null)
    {
      if (!condition)
        throw new CodeException(code);
    }

    /// <summary>As TestCode, naming the position that was being worked on.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void TestCode(bool condition, string code, FilePos pos)
    {
      if (!condition)
        throw new CodeException(code, pos);
    }

    /// <summary>Damaged content: throws ContentException with the message and the position read.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void TestContent(bool condition, string message, FilePos pos)
    {
      if (!condition)
        throw new ContentException(message, pos);
    }

    /// <summary>Wrong input of the user: throws UserException with the message and its parameters.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static void TestUser(bool condition, string message, string param1 = null, string param2 = null, FilePos pos = default(FilePos))
    {
      if (!condition)
        throw new UserException(message, param1, param2, pos);
    }
  }
}
