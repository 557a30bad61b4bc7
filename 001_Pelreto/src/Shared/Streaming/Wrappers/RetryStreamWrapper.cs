using System.IO;

namespace Pelreto.Shared.Streaming.Wrappers
{
    /// <summary>
    /// <para>Stream wrapper to be used with <see cref="RetryStream"/>.</para>
    /// <para>This class is thin for now, but this provides opportunity to meld retry functionality into this class if need arises.</para>
    /// </summary>
    internal class RetryStreamWrapper : DefaultStreamWrapper
    {
        /// <summary>
        /// Seeking is allowed only if both the caller and the inner stream allow it.
        /// </summary>
        internal RetryStreamWrapper(FlowController _flowCtrl, Stream _stream, bool _canSeek, bool _leaveOpen) : base(_flowCtrl, _stream, _canSeek && _stream != null && _stream.CanSeek, _leaveOpen)
        {
        }
    }
}
