using System;
using Pelreto.Shared.Context;

namespace Pelreto.Shared.ErrorHandling
{
  /// <summary>
  /// Base of the program's own exceptions. The message is the string the loader gives for resId
  /// (or resId itself), with "{0}".."{2}" replaced by the parameters; the position is kept.
  /// </summary>
  internal abstract class PelretoException : Exception
  {
    internal readonly FilePos Pos;

    protected PelretoException(string resId, string param1, string param2, string param3, FilePos pos, Exception inner)
      : base(resId == null ? null : Util.SafeFormatSimpleString(StringLoader.GetString(resId), param1, param2, param3), inner)
    {
      this.Pos = pos;
    }
  }
}
