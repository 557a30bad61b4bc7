using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Pelreto.Shared.Streaming.Wrappers
{
    using System.Runtime.CompilerServices;
    using System.Threading;

    /// <summary>
    /// Stream wrapper with flow control. Mimics underlying stream behavior.
    /// </summary>
    internal class StreamWrapper : DefaultStream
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
        /// <param name="_leaveOpen">Whether to leave <paramref name="_stream"/>open (i.e. not dispose) upon dispose this instance</param>
        internal StreamWrapper(FlowController _flowCtrl, Stream _stream, bool _canSeek, bool _leaveOpen) : base(_flowCtrl, _stream.CanRead, _stream.CanWrite, _canSeek && _stream != null && _stream.CanSeek, _stream.CanTimeout)
        {
            // The base constructor reads _stream.CanRead, CanWrite and CanTimeout, so a null
            // stream throws there before this line.
            stream = _stream;
            leaveOpen = _leaveOpen;
        }
        /// <summary>
        /// Dispose internal stream if <see cref="leaveOpen"/> is false.
        /// </summary>
        protected override void GuardedDispose()
        {
            // With leaveOpen the reference is only cleared, leaving disposal of the inner stream
            // to its owner.
            if (!this.leaveOpen)
            {
                Util.SafeDispose(ref stream);
            }
            else
            {
                // After this the wrapper no longer holds the inner stream, and the forwarding
                // members here use it without a null check.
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
                // Length, ReadTimeout and WriteTimeout pass through without CheckFlow, unlike the
                // data operations.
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
                // Every data operation calls CheckFlow first, so flow control is applied before
                // the inner stream is touched.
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
        /// <para>Forward operation to underlying stream.</para>
        /// <para>
        /// Ignore <see cref="Test_Seek"/> result as it would have returned "unknown position" anyways.
        /// </para>
        /// </summary>
        /// <param name="offset">seek offset</param>
        /// <param name="origin">seek origin</param>
        /// <returns>resulting position</returns>
        public override long Seek(long offset, SeekOrigin origin)
        {
            CheckFlow();
            if (!this.CanSeek) { throw new NotSupportedException(cstrCannotSeek); }
            // The inner stream's result is returned; Test_Seek only updates the tracked position.
            long ret = stream.Seek(offset, origin);
            Test_Seek(offset, origin, startLessThanZero: false, negativeDoesntResultInException: false);
            return ret;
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
            // GuardedRead and public Read both forward straight to the inner stream after
            // CheckFlow.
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
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override int ReadByte()
        {
            CheckFlow();
            return this.stream.ReadByte();
        }
        /// <summary>
        /// Forward operation to underlying stream.
        /// </summary>
        /// <param name="buffer">byte buffer to read data into</param>
        /// <param name="offset">position within <paramref name="buffer"/> to start storing data at</param>
        /// <param name="count">number of bytes to read</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override int Read(byte[] buffer, int offset, int count)
        {
            CheckFlow();
            return this.stream.Read(buffer, offset, count);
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
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override void WriteByte(byte value)
        {
            CheckFlow();
            this.stream.WriteByte(value);
        }
        /// <summary>
        /// Forward operation to underlying stream.
        /// </summary>
        /// <param name="buffer">byte buffer to write data from</param>
        /// <param name="offset">position within <paramref name="buffer"/> to start writing from</param>
        /// <param name="count">number of bytes to write</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override void Write(byte[] buffer, int offset, int count)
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
        /// <summary>
        /// Forward operation to underlying stream.
        /// </summary>
        /// <param name="buffer">byte buffer to read data into</param>
        /// <param name="offset">position within <paramref name="buffer"/> to start storing data at</param>
        /// <param name="count">number of bytes to read</param>
        /// <param name="callback">asynchronous callback</param>
        /// <param name="state">arguments</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            CheckFlow();
            // The Begin, End and Async calls forward directly and add only the CheckFlow call at
            // the start.
            return this.stream.BeginRead(buffer, offset, count, callback, state);
        }
        /// <summary>
        /// Forward operation to underlying stream.
        /// </summary>
        /// <param name="buffer">byte buffer to write data from</param>
        /// <param name="offset">position within <paramref name="buffer"/> to start writing from</param>
        /// <param name="count">number of bytes to write</param>
        /// <param name="callback">asynchronous callback</param>
        /// <param name="state">arguments</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            CheckFlow();
            return this.stream.BeginWrite(buffer, offset, count, callback, state);
        }
        /// <summary>
        /// Forward operation to underlying stream.
        /// </summary>
        /// <param name="buffer">byte buffer to read data into</param>
        /// <param name="offset">position within <paramref name="buffer"/> to start storing data at</param>
        /// <param name="count">number of bytes to read</param>
        /// <param name="cancellationToken">cancellation token</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            CheckFlow();
            return this.stream.ReadAsync(buffer, offset, count, cancellationToken);
        }
        /// <summary>
        /// Forward operation to underlying stream.
        /// </summary>
        /// <param name="buffer">byte buffer to write data from</param>
        /// <param name="offset">position within <paramref name="buffer"/> to start writing from</param>
        /// <param name="count">number of bytes to write</param>
        /// <param name="cancellationToken">cancellation token</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            CheckFlow();
            return this.stream.WriteAsync(buffer, offset, count, cancellationToken);
        }
        /// <summary>
        /// Forward operation to underlying stream.
        /// </summary>
        /// <param name="destination">destination stream</param>
        /// <param name="bufferSize">copy buffer size</param>
        /// <param name="cancellationToken">cancellation token</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override Task CopyToAsync(Stream destination, int bufferSize, CancellationToken cancellationToken)
        {
            CheckFlow();
            return this.stream.CopyToAsync(destination, bufferSize, cancellationToken);
        }
        /// <summary>
        /// Forward operation to underlying stream.
        /// </summary>
        /// <param name="cancellationToken">cancellation token</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            CheckFlow();
            // Unlike Flush, this does not force FileStream data to disk.
            return this.stream.FlushAsync(cancellationToken);
        }
        /// <summary>
        /// Forward operation to underlying stream.
        /// </summary>
        /// <param name="asyncResult">async result</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override int EndRead(IAsyncResult asyncResult)
        {
            CheckFlow();
            return this.stream.EndRead(asyncResult);
        }
        /// <summary>
        /// Forward operation to underlying stream.
        /// </summary>
        /// <param name="asyncResult">async result</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public override void EndWrite(IAsyncResult asyncResult)
        {
            CheckFlow();
            this.stream.EndWrite(asyncResult);
        }
    }
}
