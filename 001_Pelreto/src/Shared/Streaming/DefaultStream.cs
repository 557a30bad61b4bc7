using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Pelreto.Shared.Streaming
{
    /// <summary>
    /// Base of the program's streams. It holds the capabilities given at construction, checks the
    /// arguments and the flow controller before every read and write, keeps a tracked position,
    /// and disposes once through GuardedDispose.
    /// </summary>
    internal abstract class DefaultStream : Stream
    {
        protected const string cstrCannotRead = "Stream cannot read.";
        protected const string cstrCannotWrite = "Stream cannot write.";
        protected const string cstrCannotSeek = "Stream cannot seek.";
        protected const string cstrCannotSetLength = "Stream cannot set its length.";
        protected const string cstrInvalidPosition = "Invalid stream position.";
        protected const string cstrOutOfRange = "Stream position out of range.";
        protected const string cstrDisposed = "Stream is disposed.";

        protected readonly FlowController flowCtrl;
        private readonly bool canRead, canWrite, canSeek, canTimeout;

        /// <summary>
        /// isDisposed is set when disposal starts, isDisposedOk when GuardedDispose has finished
        /// without an exception.
        /// </summary>
        protected volatile bool isDisposed, isDisposedOk;
        private bool inDispose;

        /// <summary>
        /// Position counted from the reads, writes and seeks seen here; -1 when unknown.
        /// </summary>
        private long testPosition;

        protected DefaultStream(FlowController _flowCtrl, bool _canRead, bool _canWrite, bool _canSeek, bool _canTimeout)
        {
            flowCtrl = _flowCtrl;
            canRead = _canRead;
            canWrite = _canWrite;
            canSeek = _canSeek;
            canTimeout = _canTimeout;
        }

        public override bool CanRead { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return canRead && !isDisposed; } }
        public override bool CanWrite { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return canWrite && !isDisposed; } }
        public override bool CanSeek { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return canSeek && !isDisposed; } }
        public override bool CanTimeout { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return canTimeout && !isDisposed; } }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void CheckFlow()
        {
            flowCtrl?.CheckFlow();
        }

        protected abstract int GuardedRead(byte[] buffer, int offset, int count);
        protected abstract void GuardedWrite(byte[] buffer, int offset, int count);
        protected abstract void GuardedDispose();

        private static void CheckArgs(byte[] buffer, int offset, int count)
        {
            if (buffer == null) throw new ArgumentNullException(nameof(buffer));
            if (offset < 0 || count < 0 || count > buffer.Length - offset) throw new ArgumentOutOfRangeException(nameof(count));
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (isDisposed) throw new ObjectDisposedException(GetType().Name, cstrDisposed);
            if (!canRead) throw new NotSupportedException(cstrCannotRead);
            CheckArgs(buffer, offset, count);
            CheckFlow();
            int read = GuardedRead(buffer, offset, count);
            if (testPosition >= 0 && read > 0) testPosition += read;
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (isDisposed) throw new ObjectDisposedException(GetType().Name, cstrDisposed);
            if (!canWrite) throw new NotSupportedException(cstrCannotWrite);
            CheckArgs(buffer, offset, count);
            CheckFlow();
            GuardedWrite(buffer, offset, count);
            if (testPosition >= 0) testPosition += count;
        }

        /// <summary>
        /// Seeks through Position, so a stream only has to implement Position and Length.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin)
        {
            CheckFlow();
            if (!CanSeek) throw new NotSupportedException(cstrCannotSeek);
            long pos;
            switch (origin)
            {
                case SeekOrigin.Begin: pos = offset; break;
                case SeekOrigin.Current: pos = checked(Position + offset); break;
                case SeekOrigin.End: pos = checked(Length + offset); break;
                default: throw new ArgumentException(cstrInvalidPosition, nameof(origin));
            }
            if (pos < 0) throw new IOException(cstrInvalidPosition);
            Position = pos;
            return Position;
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException(cstrCannotSetLength);
        }

        /// <summary>
        /// GuardedDispose runs once, and may still read and write (a stream may finish its
        /// content there); the stream counts as disposed when it returns.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !isDisposed && !inDispose)
            {
                inDispose = true;
                try
                {
                    GuardedDispose();
                    isDisposedOk = true;
                }
                finally
                {
                    isDisposed = true;
                    base.Dispose(disposing);
                }
            }
        }

        #region Tracked position

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void SetTestPosition(long position)
        {
            testPosition = position;
        }

        /// <summary>
        /// Takes the stream's own Position as the tracked position.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void UpdateTestPosition()
        {
            testPosition = Position;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected void Test_Reset()
        {
            testPosition = 0;
        }

        /// <summary>
        /// Moves the tracked position as a seek would and returns it. The result is -1 (unknown)
        /// when seeking from the end, from an unknown start, or to a negative position; the
        /// stream's own seek has already accepted or refused the move, so nothing throws here.
        /// </summary>
        protected long Test_Seek(long offset, SeekOrigin origin, bool startLessThanZero, bool negativeDoesntResultInException)
        {
            long start = origin == SeekOrigin.Begin ? 0 : origin == SeekOrigin.Current ? testPosition : -1;
            long pos = start < 0 ? -1 : start + offset;
            return testPosition = pos < 0 ? -1 : pos;
        }

        #endregion
    }

    /// <summary>
    /// Read-only base: writing is refused and flushing does nothing.
    /// </summary>
    internal abstract class DefaultRoStream : DefaultStream
    {
        protected DefaultRoStream(FlowController _flowCtrl, bool _canSeek, bool _canTimeout)
            : base(_flowCtrl, true, false, _canSeek, _canTimeout)
        { }

        protected override void GuardedWrite(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException(cstrCannotWrite);
        }

        public override void Flush()
        { }
    }
}
