using System;
using Pelreto.Shared.Context;

namespace Pelreto.Shared.ErrorHandling
{
  /// <summary>Ends IoRetryTimer's retries at once; the inner exception is the one reported.</summary>
  internal sealed class PelretoIoRetryAbortException : PelretoException
  {
    internal PelretoIoRetryAbortException(string resId, Exception inner)
      : base(resId, null, null, null, default(FilePos), inner)
    { }
  }
}
