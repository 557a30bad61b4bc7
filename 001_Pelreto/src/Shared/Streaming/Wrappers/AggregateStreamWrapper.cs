using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Pelreto.Shared.Streaming.Wrappers
{
    /// <summary>
    /// Write-only stream with flow control that writes each buffer to several streams at once.
    /// LastAggCount tells how many streams the last write reached, so progress can count the
    /// bytes once per stream.
    /// </summary>
    internal sealed class AggregateStreamWrapper : DefaultStream
    {
        private readonly Stream[] streams;
        private readonly bool leaveOpen;
        private volatile int lastAggCount;
        private long position;

        internal AggregateStreamWrapper(FlowController _flowCtrl, Stream[] _streams, bool _leaveOpen) : base(_flowCtrl, false, true, false, false)
        {
            streams = _streams;
            leaveOpen = _leaveOpen;
        }

        /// <summary>
        /// Streams the last write went to (null entries are skipped).
        /// </summary>
        internal int LastAggCount
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return lastAggCount; }
        }

        public override long Length
        {
            get { throw new NotSupportedException(cstrCannotSeek); }
        }

        public override long Position
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return position; }
            set { throw new NotSupportedException(cstrCannotSeek); }
        }

        public override void Flush()
        {
            for (int i = 0; i < streams.Length; ++i)
                streams[i]?.Flush();
        }

        protected override int GuardedRead(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        protected override void GuardedWrite(byte[] buffer, int offset, int count)
        {
            int aggCount = 0;
            for (int i = 0; i < streams.Length; ++i)
            {
                if (streams[i] == null)
                    continue;
                streams[i].Write(buffer, offset, count);
                ++aggCount;
            }
            lastAggCount = aggCount;
            position += count;
        }

        protected override void GuardedDispose()
        {
            if (leaveOpen)
                return;
            for (int i = 0; i < streams.Length; ++i)
                Util.SafeDispose(ref streams[i]);
        }
    }
}
