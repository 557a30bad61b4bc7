using System;
using Pelreto.Shared.Context;

namespace Pelreto.Shared.ErrorHandling
{
  /// <summary>The running task was stopped; it always propagates (Util.DoesExceptionHaveToBeReThrown).</summary>
  internal sealed class PelretoTaskAbortException : PelretoException
  {
    internal PelretoTaskAbortException()
      : base("Task aborted.", null, null, null, default(FilePos), null)
    { }
    internal PelretoTaskAbortException(string resId, Exception inner)
      : base(resId, null, null, null, default(FilePos), inner)
    { }
  }
}
