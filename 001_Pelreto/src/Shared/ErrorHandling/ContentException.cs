using System;
using Pelreto.Shared.Context;

namespace Pelreto.Shared.ErrorHandling
{
  /// <summary>Damaged or unsupported content read from a file or stream.</summary>
  internal sealed class ContentException : PelretoException
  {
    internal ContentException(string resId, FilePos pos)
      : base(resId, null, null, null, pos, null)
    { }
    internal ContentException(string resId, FilePos pos, Exception inner)
      : base(resId, null, null, null, pos, inner)
    { }
    internal ContentException(string resId, Exception inner)
      : base(resId, null, null, null, default(FilePos), inner)
    { }
  }
}
