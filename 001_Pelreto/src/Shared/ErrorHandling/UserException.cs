/*
 * Gives UserException a set of constructors that each forward to the PelretoException base with a
 * resource id, up to three text parameters, a file position and an inner exception. Overloads omit
 * trailing parts. Any text parameter left out is passed as null, and a missing position is passed
 * as default(FilePos), which equals FilePos.None.
 */
using System;
using Pelreto.Shared.Context;

namespace Pelreto.Shared.ErrorHandling
{
  /// <summary>This an exception that is targeted to be shown to the user.</summary>
  /// <remarks>It is an internal class to prevent from outside usage.</remarks>
  internal sealed class UserException : PelretoException
  {
    /// <summary>
    /// Full form: every argument reaches the base unchanged, and the overloads below keep the same
    /// argument order while dropping parameters from the right.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal UserException(string resId, string param1, string param2, string param3, FilePos pos, Exception inner)
      : base(resId, param1, param2, param3, pos, inner)
    { }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal UserException(string resId, string param1, string param2, FilePos pos, Exception inner)
      : base(resId, param1, param2, null, pos, inner)
    { }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal UserException(string resId, string param1, FilePos pos, Exception inner)
      : base(resId, param1, null, null, pos, inner)
    { }
    /// <summary>
    /// Only the resource id, position and inner exception are given, so all three text parameters
    /// become null.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal UserException(string resId, FilePos pos, Exception inner)
      : base(resId, null, null, null, pos, inner)
    { }
    /// <summary>
    /// From here on the overloads take no inner exception and pass null for it, while a position is
    /// still supplied.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal UserException(string resId, string param1, string param2, string param3, FilePos pos)
      : base(resId, param1, param2, param3, pos, null)
    { }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal UserException(string resId, string param1, string param2, FilePos pos)
      : base(resId, param1, param2, null, pos, null)
    { }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal UserException(string resId, string param1, FilePos pos)
      : base(resId, param1, null, null, pos, null)
    { }
    /// <summary>
    /// Bare position with no text parameters and no inner exception.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal UserException(string resId, FilePos pos)
      : base(resId, null, null, null, pos, null)
    { }
    /// <summary>
    /// The overloads from here pass default(FilePos), so the base receives a position whose IsNone
    /// is true; a caller with a real file location must use one of the overloads above.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal UserException(string resId, string param1, string param2, string param3, Exception inner)
      : base(resId, param1, param2, param3, default(FilePos), inner)
    { }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal UserException(string resId, string param1, string param2, Exception inner)
      : base(resId, param1, param2, null, default(FilePos), inner)
    { }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal UserException(string resId, string param1, Exception inner)
      : base(resId, param1, null, null, default(FilePos), inner)
    { }
    /// <summary>
    /// Wraps another exception under a resource id with no text parameters and no location.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal UserException(string resId, Exception inner)
      : base(resId, null, null, null, default(FilePos), inner)
    { }
    /// <summary>
    /// Last group: neither position nor inner exception, only the resource id and up to three
    /// parameters.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal UserException(string resId, string param1, string param2, string param3)
      : base(resId, param1, param2, param3, default(FilePos), null)
    { }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal UserException(string resId, string param1, string param2)
      : base(resId, param1, param2, null, default(FilePos), null)
    { }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal UserException(string resId, string param1)
      : base(resId, param1, null, null, default(FilePos), null)
    { }
    /// <summary>
    /// Minimal form, used by ScopedMutex and FileTask, which pass only a message string as resId.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal UserException(string resId)
      : base(resId, null, null, null, default(FilePos), null)
    { }
  }
}
