using System;
using Pelreto.Shared.Context;

namespace Pelreto.Shared.ErrorHandling
{
  /// <summary>A fault in the program itself; the message is the short code of the failed check.</summary>
  internal sealed class CodeException : PelretoException
  {
    internal CodeException()
      : base(null, null, null, null, default(FilePos), null)
    { }
    internal CodeException(string code)
      : base(code, null, null, null, default(FilePos), null)
    { }
    internal CodeException(string code, FilePos pos)
      : base(code, null, null, null, pos, null)
    { }
    internal CodeException(string code, Exception inner)
      : base(code, null, null, null, default(FilePos), inner)
    { }
  }
}
