using System;
using System.IO;
using System.Runtime.CompilerServices;
using Pelreto.Shared.Context;

namespace Pelreto.Shared.Streaming
{
    /// <summary>
    /// Reads the encrypted form of a source stream, for uploads that take a stream to read from.
    /// Its bytes are those an EncStream writes when it is given the plain length of the source (a
    /// long) and then the source itself. The source is encrypted chunk by chunk as data is asked
    /// for, and the padding and the signature follow at its end.
    /// </summary>
    internal sealed class EncReader : DefaultRoStream
    {
        #region Local data

        private const int chunkSize = 81920;

        private Stream srcStream;
        private readonly bool leaveOpen;
        private readonly long length;

        /// <summary>
        /// Encrypted bytes written by encStream and not read yet, from pipeRead on.
        /// </summary>
        private MemoryStream pipe;
        private int pipeRead;

        /// <summary>
        /// Null once the source has ended and the stream was closed.
        /// </summary>
        private EncStream encStream;
        private readonly byte[] chunk;

        private long position;
        private long baseStreamPosition;

        #endregion

        #region Creating

        internal EncReader(FlowController _flowCtrl, Stream _srcStream, EncStream.Encryption encryption, EncStream.Hashing hashing,
                           byte[] rgKey, byte[] rgIV, bool _leaveOpen, bool preReadVerify) :
            base(_flowCtrl, false, false)
        {
            srcStream = _srcStream;
            leaveOpen = _leaveOpen;
            try
            {
                long srcLength = _srcStream.Length;
                length = EncStream.CalculateFullEncryptedLength(encryption, hashing, checked(sizeof(long) + srcLength));
                chunk = new byte[chunkSize];
                pipe = new MemoryStream(chunkSize + 1024);
                encStream = EncStream.CreateNew(_flowCtrl, encryption, hashing, pipe, FilePos.None, true, rgKey, rgIV);
                new StreamUtil().WriteLong(encStream, srcLength);

                // The first chunk is read at once, so a source that cannot be read fails before
                // the upload starts.
                if (preReadVerify)
                    Fill();
            }
            catch (Exception)
            {
                Dispose();
                throw;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Bytes read from the source so far.
        /// </summary>
        internal long BaseStreamPosition
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return baseStreamPosition; }
        }

        public override long Length
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return length; }
        }

        public override long Position
        {
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            get { return position; }
            set { throw new NotSupportedException(cstrCannotSeek); }
        }

        #endregion

        #region Reading

        /// <summary>
        /// Encrypts the next chunk of the source into the pipe; at the end of the source the
        /// EncStream is closed, which writes the padding and the signature. Returns false when
        /// nothing more can come.
        /// </summary>
        private bool Fill()
        {
            if (encStream == null)
                return false;

            if (pipeRead >= pipe.Length)
            {
                pipe.SetLength(0L);
                pipeRead = 0;
            }

            int read = srcStream.Read(chunk, 0, chunk.Length);
            if (read > 0)
            {
                baseStreamPosition += read;
                encStream.Write(chunk, 0, read);
            }
            else
            {
                EncStream encLast = encStream;
                encStream = null;
                encLast.Dispose();
            }
            return true;
        }

        protected override int GuardedRead(byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (count > 0)
            {
                int available = unchecked((int)pipe.Length - pipeRead);
                if (available <= 0)
                {
                    if (!Fill())
                        break;
                    continue;
                }

                int n = Math.Min(available, count);
                Buffer.BlockCopy(pipe.GetBuffer(), pipeRead, buffer, offset, n);
                pipeRead += n;
                offset += n;
                count -= n;
                total += n;
            }
            position += total;
            return total;
        }

        #endregion

        protected override void GuardedDispose()
        {
            try
            {
                Util.SafeDispose(ref encStream);
                Util.SafeDispose(ref pipe);
            }
            finally
            {
                if (!leaveOpen)
                    Util.SafeDispose(ref srcStream);
            }
        }
    }
}
