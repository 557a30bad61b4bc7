using System;
using System.IO;
using System.Linq;
using Pelreto.Shared.ErrorHandling;

namespace Pelreto.Shared.Streaming.Wrappers
{
    using System.Runtime.CompilerServices;
    using System.Threading;

    /// <summary>
    /// Stream with ability to provide "range" access within internal stream.
    /// </summary>
    internal class StreamRangeWrapper : DefaultStream
    {
        /// <summary>
        /// Internal stream
        /// </summary>
        protected Stream stream;

        /// <summary>
        /// Flag to control whether internal stream should be disposed on dispose.
        /// </summary>
        protected readonly bool leaveOpen;

        /// <summary>
        /// Flag denoting whether stream has special range 
        /// </summary>
        protected readonly bool hasRange;
        /// <summary>
        /// Absolute offset in the inner stream where the range starts; -1 when no range is set.
        /// </summary>
        private readonly long rangeOffset;
        /// <summary>
        /// Length of range
        /// <para>On construction, this value is set to provided "range length". If range length is negative, it gets replaced with internal stream's length minus the range offset. Hence:
        /// <para>If range is not provided (i.e. range length input is negative), this value equals the length of internal stream.</para>
        /// <para>If range length is provided, this value equals the provided length.</para></para>
        /// </summary>
        protected readonly long rangeLength;

        /// <summary>
        /// Create this instance overriding <see cref="DefaultStream"/>'s value for readable/writable/seekable.
        /// </summary>
        /// <param name="_flowCtrl">flow control</param>
        /// <param name="_stream">underlying stream</param>
        /// <param name="_canRead">Whether this instance is "readable"</param>
        /// <param name="_canWrite">Whether this instance is "writable"</param>
        /// <param name="_canSeek">Whether this instance is "seekable"</param>
        /// <param name="_leaveOpen">Whether to leave <paramref name="_stream"/>open (i.e. not dispose) upon dispose this instance</param>
        internal StreamRangeWrapper(FlowController _flowCtrl, Stream _stream, bool _canRead, bool _canWrite, bool _canSeek, bool _leaveOpen) : this(_flowCtrl, _stream, -1, -1, _canRead, _canWrite, _canSeek, _leaveOpen) { }

        /// <summary>
        /// Synchronization object for range access.
        /// </summary>
        protected readonly object syncObj = new object();

        /// <summary>
        /// Passing -1 for both offset and length means no range; an offset of zero or more with a
        /// negative length makes the range run from the offset to the inner stream's current
        /// length. Readable, writable and seekable come from the inner stream when it is not null,
        /// and the passed flags are used only for a null stream.
        /// </summary>
        internal StreamRangeWrapper(FlowController _flowCtrl, Stream _stream, long _rangeOffset, long _rangeLength, bool _canRead, bool _canWrite, bool _canSeek, bool _leaveOpen) : base(_flowCtrl, GetCanRead(_stream, _canRead), GetCanWrite(_stream, _canWrite), GetCanSeek(_stream, _canSeek), false)
        {
            stream = _stream;
            leaveOpen = _leaveOpen;

            // Example: offset 100 with length -1 on a 1000-byte stream gives length 900, so the
            // range end is 1000, the inner stream's end.
            if (_rangeOffset >= 0 && _rangeLength < 0)
            {
                _rangeLength = _stream.Length - _rangeOffset; // set range length for the first time
            }

            // A range exists whenever the length is non-negative, including a zero-length range.
            this.hasRange = _rangeLength >= 0;
            this.rangeOffset = _rangeOffset;
            this.rangeLength = _rangeLength;

            if (this.hasRange)
            {
                lock (syncObj)
                {
                    // Range access relies on absolute positioning, so the inner stream must be
                    // seekable and both values non-negative.
                    ShipAssert.TestCode(rangeOffset >= 0 && rangeLength >= 0 && this.stream.CanSeek, "ABEY");
                    // The inner stream starts at the range start, so a relative position of zero
                    // maps to rangeOffset.
                    this.stream.SetPosition(rangeOffset);
                }
                
                // Publishes the fields and the initial position to other threads before the
                // instance is used.
                Thread.MemoryBarrier();
            }
            else
            {
                // Without a range both values must be -1; a negative offset with a non-negative
                // length fails here.
                ShipAssert.TestCode(rangeOffset == -1 && rangeLength == -1, "ABEX");
            }
        }
        /// <summary>
        /// <para>Provide whether underlying stream is not null.</para>
        /// <para><see cref="O:DefaultStreamWrapper"/>'s DUNDER methods should only be called if this value is valid. Additional steps need to be taken otherwise.</para>
        /// </summary>
        
        internal virtual bool IsValid
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return this.stream != null; }
        }
        /// <summary>
        /// Dispose of resources. <see cref="stream"/> is disposed only if <see cref="leaveOpen"/> is false.
        /// </summary>
        protected override void GuardedDispose()
        {
            // Leaving the inner stream open only drops the reference, so the caller keeps
            // ownership of it.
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
        /// Length of internal stream, or length of range if a range is set.
        /// </summary>
        public override long Length
        {
            get
            {
                // Without a range this reports the inner stream's live length; with one it reports
                // the fixed range length.
                if (!hasRange) return this.stream.Length;
                lock (syncObj) return this.rangeLength;
            }
        }
        /// <summary>
        /// Position of internal stream, relative to range start if a range is set.
        /// </summary>
        public override long Position
        {
            get
            {
                if (!hasRange) return this.stream.Position;
                // Example: offset 100 with the inner stream at 130 reports position 30.
                lock (syncObj) return -this.rangeOffset + this.stream.Position;
            }
            set
            {
                if (!hasRange)
                {
                    if (!this.CanSeek)
                    {
                        throw new NotSupportedException(cstrCannotSeek);
                    }
                    this.stream.SetPosition(value);
                    SetTestPosition(value);
                }
                else
                {
                    lock(syncObj)
                    {
                        if (!this.CanSeek)
                        {
                            throw new NotSupportedException(cstrCannotSeek);
                        }
                        // The end of the range is a valid position, matching a stream positioned
                        // at its end.
                        if (value < 0 || value > this.rangeLength) throw new ArgumentException(cstrInvalidPosition);

                        // Example: offset 100 and value 30 move the inner stream to 130.
                        this.stream.SetPosition(this.rangeOffset + value);
                        SetTestPosition(value);
                    }
                }
            }
        }
        /// <summary>
        /// Forward operation to underlying stream.
        /// </summary>
        /// <param name="value">new length</param>
        public override void SetLength(long value)
        {
            if (!hasRange) { this.stream.SetLength(value); return; }
            // A range has a fixed length, so resizing is refused rather than passed to the inner
            // stream.
            throw new NotSupportedException(cstrCannotSetLength);
        }
        /// <summary>
        /// Read operation reading from <see cref="stream"/> at its current position.
        /// </summary>
        /// <param name="buffer">byte buffer to read data into</param>
        /// <param name="offset">position within <paramref name="buffer"/> to start storing data at</param>
        /// <param name="count">number of bytes to read</param>
        /// <returns>actually read number of bytes</returns>
        protected override int GuardedRead(byte[] buffer, int offset, int count)
        {
            if (!hasRange) return this.stream.Read(buffer, offset, count);

            lock (syncObj)
            {
                if (count < 0) throw new ArgumentException();
                 
                long position = this.stream.Position;
                long end = this.rangeOffset + this.rangeLength;
                // The inner stream may have been moved by others; a position outside the range
                // fails instead of reading foreign bytes.
                if (position < this.rangeOffset || position > end) throw new IOException(cstrOutOfRange);

                long availableToRead = end - position;
                if (availableToRead < 0 || availableToRead > this.rangeLength) throw new IOException(cstrOutOfRange);

                // Clamps the read so it never crosses the range end. Example: end 1100, position
                // 1090, count 64 reads 10 bytes.
                count = (int)Math.Min(count, availableToRead);
                // At the range end this returns 0, which signals end of stream to the caller.
                if (count <= 0) return 0;

                int bytesRead = this.stream.Read(buffer, offset, count);
                // A short read inside the range is treated as an error, so callers get either the
                // full clamped count or an exception.
                if (bytesRead != count) throw new IOException("Cannot read.");
                return bytesRead;
            }
        }
        /// <summary>
        /// Write operation writing to <see cref="stream"/> at its current position.
        /// </summary>
        /// <param name="buffer">byte buffer to write data from</param>
        /// <param name="offset">position within <paramref name="buffer"/> to start writing from</param>
        /// <param name="count">number of bytes to write</param>
        protected override void GuardedWrite(byte[] buffer, int offset, int count)
        {
            if (!hasRange) { this.stream.Write(buffer, offset, count); return; }

            lock (syncObj)
            {
                if (count < 0) throw new ArgumentException();

                long position = this.stream.Position;
                long end = this.rangeOffset + this.rangeLength;
                if (position < this.rangeOffset || position > end) throw new IOException(cstrOutOfRange);

                long availableToWrite = end - position;
                if (availableToWrite < 0 || availableToWrite > this.rangeLength) throw new IOException(cstrOutOfRange);

                var countRequested = count;

                // Only the bytes that fit in the range are written; the remainder is rejected
                // below.
                count = (int)Math.Min(count, availableToWrite);
                if (count > 0)
                {
                    this.stream.Write(buffer, offset, count);
                }

                // Throws after writing the part that fits, so a too-long write leaves that prefix
                // in the range.
                if (count != countRequested) throw new IOException(cstrOutOfRange);
            }
        }
        /// <summary>
        /// Forward operation to underlying stream.
        /// </summary>
        public override void Flush()
        {
            if (!hasRange)
            {
                this.stream.Flush();
                (this.stream as FileStream)?.Flush(true);
            }
            else
            {
                lock (syncObj)
                {
                    // Flush(true) on a FileStream also asks the OS to commit file data to disk.
                    this.stream.Flush();
                    (this.stream as FileStream)?.Flush(true);
                }
            }
        }
        /// <summary>
        /// These helpers let the inner stream's capabilities override the passed flags whenever a
        /// stream is given.
        /// </summary>
        private static bool GetCanRead(Stream stream, bool defaultValue) { if (stream == null) return defaultValue; return stream.CanRead; }
        private static bool GetCanWrite(Stream stream, bool defaultValue) { if (stream == null) return defaultValue; return stream.CanWrite; }
        private static bool GetCanSeek(Stream stream, bool defaultValue) { if (stream == null) return defaultValue; return stream.CanSeek; }
    }
}
