using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Pelreto.Shared.Streaming.Wrappers
{
    /// <summary>
    /// <para>Stream wrapper with flow control. Mimics underlying stream behavior.</para>
    /// <para>
    /// Different from <see cref="StreamWrapper"/> in that its read/write functions do not provide asynchronous requests. Instead all operations are synchronized.
    /// </para>
    /// </summary>
    internal class DefaultStreamWrapper : DefaultStream
    {
        /// <summary>
        /// Underlying stream.
        /// </summary>
        protected Stream stream;
        /// <summary>
        /// Flag to control whether internal stream should be disposed on dispose.
        /// </summary>
        protected readonly bool leaveOpen;

        /// <summary>
        /// Create stream with flow control. Make "seekable" usually depend on availability.
        /// </summary>
        /// <param name="_flowCtrl">flow control</param>
        /// <param name="_stream">underlying stream</param>
        /// <param name="_canSeek">whether this instance provides ability to be seekable</param>
        /// <param name="_leaveOpen">Whether to leave <paramref name="_stream"/> open (i.e. not dispose) upon dispose this instance</param>
        internal DefaultStreamWrapper(FlowController _flowCtrl, Stream _stream, bool _canSeek, bool _leaveOpen) : base(_flowCtrl, _stream.CanRead, _stream.CanWrite, _canSeek && _stream != null && _stream.CanSeek, _stream.CanTimeout)
        {
            // The base constructor reads the stream's capabilities, so a null stream throws there
            // before this assignment.
            stream = _stream;
            leaveOpen = _leaveOpen;
        }
        /// <summary>
        /// Dispose internal stream if <see cref="leaveOpen"/> is false.
        /// </summary>
        protected override void GuardedDispose()
        {
            // With leaveOpen the reference is only cleared and the caller keeps ownership of the
            // inner stream.
            if (!this.leaveOpen)
            {
                Util.SafeDispose(ref stream);
            }
            else
            {
                this.stream = null;
            }
        }
        /// <summary>
        /// Forward operation to underlying stream.
        /// </summary>
        public override long Length
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                // Length and the timeouts pass through without CheckFlow.
                return this.stream.Length;
            }
        }
        /// <summary>
        /// Forward operation to underlying stream.
        /// </summary>
        public override int ReadTimeout
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this.stream.ReadTimeout;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this.stream.ReadTimeout = value;
            }
        }
        /// <summary>
        /// Forward operation to underlying stream.
        /// </summary>
        public override int WriteTimeout
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                return this.stream.WriteTimeout;
            }
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            set
            {
                this.stream.WriteTimeout = value;
            }
        }
        /// <summary>
        /// Forward operation to underlying stream.
        /// </summary>
        public override long Position
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get
            {
                CheckFlow();
                return this.stream.Position;
            }
            set
            {
                CheckFlow();
                // CanSeek is true only when the caller allowed seeking and the inner stream
                // supports it.
                if (!this.CanSeek)
                {
                    throw new NotSupportedException(cstrCannotSeek);
                }
                this.stream.SetPosition(value);
                // Keeps the base class's tracked position in step with the inner stream.
                SetTestPosition(value);
            }
        }
        /// <summary>
        /// Forward operation to underlying stream.
        /// </summary>
        /// <param name="value">new length</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override void SetLength(long value)
        {
            CheckFlow();
            this.stream.SetLength(value);
        }
        /// <summary>
        /// Forward operation to underlying stream.
        /// </summary>
        /// <param name="buffer">byte buffer to read data into</param>
        /// <param name="offset">position within <paramref name="buffer"/> to start storing data at</param>
        /// <param name="count">number of bytes to read</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected override int GuardedRead(byte[] buffer, int offset, int count)
        {
            CheckFlow();
            // Only the guarded read and write are overridden here, so public Read and Write go
            // through the base class's guards.
            return this.stream.Read(buffer, offset, count);
        }
        /// <summary>
        /// Forward operation to underlying stream.
        /// </summary>
        /// <param name="buffer">byte buffer to write data from</param>
        /// <param name="offset">position within <paramref name="buffer"/> to start writing from</param>
        /// <param name="count">number of bytes to write</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected override void GuardedWrite(byte[] buffer, int offset, int count)
        {
            CheckFlow();
            this.stream.Write(buffer, offset, count);
        }
        /// <summary>
        /// Forward operation to underlying stream.
        /// </summary>
        public override void Flush()
        {
            CheckFlow();
            this.stream.Flush();
            (this.stream as FileStream)?.Flush(true);
        }
    }
}
