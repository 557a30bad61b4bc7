/*
 * Fans one source stream out to several forward-only reader streams that each get the same bytes,
 * and opens a logical volume as a stream. MultiReader reads the source chunk by chunk into one
 * shared buffer. Each ParallelReader copies from that buffer at its own offset. When a reader's
 * part runs dry, it marks itself waiting and calls ReadData, which reads the next chunk only once
 * every reader that is not faulted is waiting. A reader then blocks on its own event until
 * SetCanProceed hands it the chunk. LogicalVolumeStreamWrapper opens the volume handle, finds its
 * length and may lock it.
 */
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.Threading;
using Pelreto.Shared.FileSystem;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Pelreto.Shared.Streaming.Wrappers
{
    #region Class: MultiReader:Base
    /// <summary>
    /// Owns the source, the shared buffer and the readers. Readers hold no data of their own, so
    /// the buffer is refilled only when no reader still needs the current chunk.
    /// </summary>
    internal sealed class MultiReader : IDisposable
    {
        #region Implementation
        private Stream source;
        /// <summary>
        /// stopSignal is set by Dispose and by the flow controller's Stopping event, and cleared by
        /// SetNewSource; while it is set, each reader throws a task-abort exception at its next
        /// CheckFlow. reachedEos turns true once a source Read returns zero or less.
        /// </summary>
        private volatile bool stopSignal, reachedEos;
        private readonly bool leaveOpen;
        private readonly FlowController flowCtrl;
        private readonly ParallelReader[] readers;
        private readonly byte[] buffer;
        private readonly int ReaderCount;
        /// <summary>
        /// inReadData lets one thread at a time into ReadData. waitingCount counts the readers now
        /// inside the timed wait of WaitAvailable and decides how long each of them sleeps.
        /// </summary>
        private volatile int inReadData, waitingCount;
        /// <summary>
        /// Incremented once per chunk read; each reader copies it into parentCounter at the start
        /// of GuardedRead.
        /// </summary>
        private volatile uint readCounter;
        #endregion


        #region Constructor
        internal MultiReader(
            FlowController _flowCtrl, Stream _source, bool _leaveOpen, int _readerCount,
            int _bufferSize = -1)
        {
            // A zero or negative size falls back to one byte under 512 KiB, which the rounding
            // below turns into exactly 512 KiB.
            if (_bufferSize <= 0)
                _bufferSize = 512 * 1024 - 1;

            // Rounds up to whole 4096-byte pages, at least one page: 524287 gives (524287 / 4096 +
            // 1) * 4096 = 524288, 1 gives 4096, and an exact multiple such as 8192 gives 12288.
            _bufferSize = (Math.Max(_bufferSize, 4096 - 1) / 4096 + 1) * 4096;
            this.source = _source;
            this.stopSignal = false;
            this.reachedEos = false;
            this.leaveOpen = _leaveOpen;
            this.flowCtrl = _flowCtrl;
            this.readers = new ParallelReader[_readerCount];
            this.buffer = new byte[_bufferSize];
            this.ReaderCount = readers.Length;
            this.inReadData = this.waitingCount = 0;
            readCounter = 0;

            // Reset builds each reader in the waiting state, so the ReadData call below finds all
            // of them waiting and reads the first chunk at once.
            for (int iReader = 0; iReader < readers.Length; iReader++)
                readers[iReader] = new ParallelReader(_flowCtrl, this);

            // A stop request from the flow controller reaches readers blocked in WaitAvailable
            // through stopSignal, which their CheckFlow tests on each pass of the loop.
            if (_flowCtrl != null)
                _flowCtrl.Stopping += delegate { stopSignal = true; };

            // Without a source no chunk is read; SetNewSource reads the first one once a source is
            // given.
            if (source != null)
                ReadData();
        }
        #endregion


        #region AggressiveInlining
        internal bool HasSource
        {
            [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
            get { return source != null; }
        }

        internal Stream Source
        {
            [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
            get { return source; }
        }

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        internal void ResetSource()
        {
            SetNewSource(null);
        }
        #endregion


        #region PublicFunctions
        internal void SetNewSource(Stream _source)
        {
            // Requires that no ReadData is running, because below the readers are reset and the
            // source replaced while that call could be filling the shared buffer.
            ShipAssert.TestCode(inReadData == 0, "ABUU");

            // Returns every reader to waiting with position zero and clears faults and disposed
            // flags, so streams handed out earlier can be read again from the new source.
            for (int i = 0; i < readers.Length; i++)
                readers[i].Reset();

            // The old source is disposed only when this object owns it; with leaveOpen the caller
            // keeps it.
            if (!leaveOpen)
                Util.VerySafeDispose(ref source);

            this.source = _source;
            // Clears a stop left over from before; the barrier publishes the new source and flag
            // before ReadData reads the first chunk.
            this.stopSignal = false;
            Thread.MemoryBarrier();

            if (source != null)
                ReadData();
        }
        #endregion


        #region IDisposable
        public void Dispose()
        {
            // Set first, so readers still inside WaitAvailable throw at their next CheckFlow
            // instead of waiting for a chunk that will not come.
            stopSignal = true;

            if (!leaveOpen)
                Util.VerySafeDispose(ref source);
            else
                source = null;

            if (readers != null)
            {
                for (int iReader = 0; iReader < readers.Length; iReader++)
                {
                    try
                    {
                        // Dispose only marks the reader disposed. FinalDispose also releases its
                        // event, which has to survive a consumer's Dispose because SetCanProceed
                        // sets it for every reader that is not faulted.
                        readers[iReader]?.Dispose();
                        readers[iReader]?.FinalDispose();
                    }
                    catch (Exception ex0)
                    {
                        // A failing reader does not stop the others from being disposed unless
                        // Util decides the exception must propagate; the slot is cleared either
                        // way.
                        if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex0))
                            throw;
                    }
                    finally
                    {
                        readers[iReader] = null;
                    }
                }
            }
        }
        #endregion

        #region class-functions used by access-classes only!
        #region AggressiveInlining
        /// <summary>
        /// Exposes reader iReader, 0 to ReaderCount - 1, as a forward-only stream; all of them
        /// share the one source.
        /// </summary>
        internal Stream this[int iReader]
        {
            [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
            get { return readers[iReader]; }
        }

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        internal Exception GetException(int iReader) => readers[iReader].Exception;

        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        internal void SetFaultedIfNotFaulted(int iReader, Exception ex) => readers[iReader].SetFaultedIfNotFaulted(ex);

        /// <summary>
        /// For a consumer that stops before the end. A reader that is neither faulted nor at EOS is
        /// faulted, so ReadData stops waiting for it, because faulted readers are skipped when
        /// checking that all are waiting.
        /// </summary>
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        internal void SetFaultedIfNotFinished(int iReader)
        {
            ParallelReader pr = readers[iReader];
            if (!pr.IsFaulted && !pr.ReachedEos)
                pr.SetFaultedIfNotFaulted(new CodeException("ABWT"));
        }
        #endregion


        ////////////////////////////////
        // Called by ParallelReader:

        bool ReadData()
        {
            // Called by the constructor, SetNewSource and each reader's WaitAvailable, and returns
            // true only if this call read a chunk. False means another thread is reading, the
            // object is stopping, or some reader still has bytes of the current chunk; the waiting
            // reader then retries.
            flowCtrl?.CheckFlow();

            // Cheap check before the interlocked one below; a racing caller is still filtered out
            // there.
            if (stopSignal || inReadData != 0)
                return false;

            try
            {
                // Only the caller that moves the counter from 0 to 1 reads. Any other caller
                // returns false, and the finally undoes its increment.
                if (Interlocked.Increment(ref inReadData) != +1)
                    return false;

                // The gate: a reader that is neither faulted nor waiting still has bytes of the
                // current chunk, so overwriting the buffer now would corrupt its view.
                for (int i = 0; i < readers.Length; i++)
                {
                    ParallelReader pr = readers[i];

                    if (!pr.IsFaulted && !pr.IsWaiting)
                        return false;
                }

                int readCount;
                long lenSource;
                // The source length is taken after every read and becomes each reader's Length. A
                // source that cannot report Length throws here, and the exception faults the
                // reader whose WaitAvailable made the call.
                readCount = source.Read(buffer, 0, buffer.Length);
                lenSource = source.Length;
                Thread.MemoryBarrier();
                // A read of zero bytes marks end of stream; readers still get the zero count below
                // and then report EOS.
                reachedEos = readCount <= 0;
                ++readCounter;

                // Each live reader gets the byte count and the length; faulted readers are left as
                // they are and no longer share the buffer.
                for (int i = 0; i < readers.Length; i++)
                {
                    ParallelReader pr = readers[i];

                    if (!pr.IsFaulted)
                        pr.SetCanProceed(readCount, lenSource);
                }
            }
            finally
            {
                Interlocked.Decrement(ref inReadData);
            }

            return true;
        }
        #endregion


        #region Class: ParallelReader:Base
        /// <summary>
        /// One consumer's view of the shared buffer. Its own buffOffset moves through the parent's
        /// chunk, and it stops to wait only when that chunk is used up.
        /// </summary>
        private sealed class ParallelReader : DefaultRoStream, IDisposable
        {
            #region Implementation
            private readonly MultiReader parent;
            /// <summary>
            /// Manual-reset event that SetCanProceed sets when a chunk is ready and WaitAvailable
            /// resets before the reader declares itself waiting.
            /// </summary>
            private EventWaitHandle evHasData;
            /// <summary>
            /// length is the source length at the last chunk; position is the total number of bytes
            /// this reader has returned across all chunks.
            /// </summary>
            private long length, position;
            /// <summary>
            /// Window into the parent's buffer: bytes from buffOffset up to buffCount of the
            /// current chunk are still unread by this reader.
            /// </summary>
            private int buffOffset, buffCount;
            private uint parentCounter;
            private volatile Exception exFault;
            /// <summary>
            /// isWaiting true means the reader has used up its chunk and accepts the next one;
            /// canProceed true means a chunk has been handed to it. SetCanProceed flips both, and
            /// WaitAvailable sets them back.
            /// </summary>
            private volatile bool reachedEos, canProceed, isWaiting;
            /// <summary>
            /// Stays false until the first chunk arrives; Length and Position assert on it.
            /// </summary>
            private bool wasSizeSet;
            #endregion


            #region AggressiveInlining
            internal bool ReachedEos
            {
                [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
                get { return reachedEos; }
            }

            internal bool IsWaiting
            {
                [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
                get { return isWaiting; }
            }

            internal bool IsFaulted
            {
                [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
                get { return exFault != null; }
            }

            internal Exception Exception
            {
                [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
                get { return exFault; }
            }
            #endregion


            #region Constructor
            internal ParallelReader(FlowController _flowCtrl, MultiReader _parent)
                : base(_flowCtrl, false, false)
            {
                this.parent = _parent;
                this.evHasData = new EventWaitHandle(false, EventResetMode.ManualReset);
                Reset();
            }
            #endregion


            #region PublicFunctions
            /// <summary>
            /// Brings the reader to its starting state: waiting, no fault, nothing read. It also
            /// clears the disposed flags, so a disposed reader can serve a new source.
            /// </summary>
            internal void Reset()
            {
                evHasData.Reset();
                this.length = 0;
                this.position = 0;
                this.buffOffset = 0;
                this.buffCount = 0;
                this.parentCounter = 0;
                this.exFault = null;
                this.reachedEos = false;
                this.canProceed = false;
                this.isWaiting = true;
                this.wasSizeSet = false;
                this.isDisposed = false;
                this.isDisposedOk = false;
                Test_Reset();
            }

            /// <summary>
            /// Keeps only the first fault. A null argument becomes a CodeException, so IsFaulted
            /// turns true either way.
            /// </summary>
            internal void SetFaultedIfNotFaulted(Exception ex = null)
            {
                Thread.MemoryBarrier();

                if (exFault == null)
                {
                    if (ex == null)
                    {
                        ex = new CodeException("ABWZ");
                        Thread.MemoryBarrier();
                    }

                    exFault = ex;
                    Thread.MemoryBarrier();
                }
            }
            #endregion


            #region IDisposable
            /// <summary>
            /// Every dispose path only sets the flags; the event stays until FinalDispose so the
            /// parent can keep setting it.
            /// </summary>
            public new void Dispose()
            {
                isDisposed = true;
                isDisposedOk = true;
            }

            void IDisposable.Dispose()
            {
                isDisposed = true;
                isDisposedOk = true;
            }

            protected override void Dispose(bool disposing)
            {
                if (disposing)
                {
                    isDisposed = true;
                    isDisposedOk = true;
                }
            }

            protected override void GuardedDispose()
            {
                isDisposed = true;
                isDisposedOk = true;
            }

            internal void FinalDispose()
            {
                isDisposed = true;
                isDisposedOk = true;
                Util.SafeDispose(ref evHasData);
            }
            #endregion


            ////////////////////////////////
            // Called by MultiReader:

            internal void SetCanProceed(int newBuffCount, long newLength)
            {
                // ReadData calls this with the new chunk's byte count and the source length. It
                // asserts the reader was waiting and not yet released, fills the window, and only
                // then clears isWaiting and sets canProceed.
                try
                {
                    if (IsFaulted)
                    {
                        DebugAssert.TestCode(false, "ABVG");
                        return;
                    }

                    ShipAssert.TestCode(isWaiting && !canProceed, "ABVF");
                    length = newLength;
                    buffCount = newBuffCount;
                    buffOffset = 0;
                    wasSizeSet = true;
                    // The barrier orders the window fields before the flags, so a reader that sees
                    // canProceed also sees the new buffCount and offset.
                    Thread.MemoryBarrier();
                    // Example: with length 1000, a reader already at position 1000 is at EOS
                    // before it reads anything from this chunk.
                    reachedEos = position >= length;
                    isWaiting = false;
                    canProceed = true;
                    // Wakes the reader if it is blocked in WaitAvailable; otherwise its next read
                    // finds canProceed already set.
                    evHasData.Set();
                }
                catch (Exception ex)
                {
                    // A failure here faults the reader, so ReadData skips it from then on, before
                    // the exception goes back to ReadData's caller.
                    exFault = Util.AggregateException(exFault, ex);
                    throw;
                }
            }


            #region Stream
            public override long Length
            {
                [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
                get
                {
                    // Length and Position assert until the first chunk has arrived, since length
                    // is not known before that.
                    ShipAssert.TestCode(wasSizeSet, "ABVE");
                    return length;
                }
            }

            public override long Position
            {
                [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
                get
                {
                    ShipAssert.TestCode(wasSizeSet, "ABVD");
                    return position;
                }
                [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
                set
                {
                    throw new NotSupportedException(cstrCannotSeek);
                }
            }

            /// <summary>
            /// Bytes of the current chunk that this reader has not copied yet; buffCount is written
            /// by whichever thread runs ReadData.
            /// </summary>
            private int MustSync_FastAvailable
            {
                [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
                get { return buffCount - buffOffset; }
            }

            /// <summary>
            /// Called when the window is empty; returns the byte count of a new chunk, or 0 at end
            /// of stream or on a fault. It puts the reader into the waiting state and tries
            /// ReadData itself. Otherwise it sleeps on its event until some reader's ReadData hands
            /// it the next chunk.
            /// </summary>
            private int WaitAvailable()
            {
                try
                {
                    ShipAssert.TestCode(!isWaiting && canProceed, "ABVC");
                    CheckFlow();

                    if (IsFaulted)
                    {
                        DebugAssert.TestCode(false, "ABVB");
                        return 0;
                    }

                    int available = MustSync_FastAvailable;
                    if (available > 0)
                        return available;

                    // At the end of the source no new chunk is fetched, and the reader reports
                    // EOS.
                    if (parent.reachedEos)
                    {
                        DebugAssert.TestCode(position == length, "ABWY");
                        reachedEos = true;
                        return 0;
                    }

                    // The event is reset before isWaiting is set. Once this reader counts as
                    // waiting, another thread's ReadData may Set the event at any moment, and a
                    // reset after that point could lose the signal.
                    evHasData.Reset();
                    canProceed = false;
                    isWaiting = true;
                    uint readDataCount = 0;

                    while (true)
                    {
                        CheckFlow();

                        if (IsFaulted)
                        {
                            DebugAssert.TestCode(false, "ABVA");
                            return 0;
                        }

                        // A reader is not expected to read more than 16 chunks itself during one
                        // wait.
                        DebugAssert.TestCode(readDataCount < 16, "ABUZ");

                        // This reader may be the last to start waiting. In that case its own call
                        // reads the chunk and sets canProceed on itself too.
                        if (parent.ReadData())
                            readDataCount++;

                        Thread.MemoryBarrier();

                        // Checked after every attempt, because the chunk may come from this
                        // thread's ReadData or from another reader's.
                        if (canProceed)
                        {
                            DebugAssert.TestCode(!isWaiting, "ABWX");
                            available = MustSync_FastAvailable;

                            if (available > 0)
                                return available;

                            if (parent.reachedEos)
                            {
                                DebugAssert.TestCode(position == length, "ABWW");
                                reachedEos = true;
                                return 0;
                            }

                            // canProceed with no bytes and no EOS is unexpected; it is treated as
                            // end of stream.
                            DebugAssert.TestCode(false, "ABUX");
                            reachedEos = true;
                            return 0;
                        }

                        try
                        {
                            // The share of readers sleeping here sets the timeout. With 4 readers,
                            // the first to arrive sees 0.25 and waits up to 1000 ms, the second
                            // sees 0.5 and waits 100 ms, and the third sees 0.75 and waits 10 ms.
                            // The fourth sees 1.0, skips the wait and retries ReadData at once.
                            double waitingRatio = (double)Interlocked.Increment(ref parent.waitingCount) / (double)parent.ReaderCount;

                            if (waitingRatio < 1.0)
                            {
                                int timeout = 0;

                                // With one or two readers the timeout stays 0, so the loop keeps
                                // polling ReadData instead of sleeping.
                                if (parent.ReaderCount > 2)
                                {
                                    if (waitingRatio < 0.49)
                                        timeout = 1000;
                                    else if (waitingRatio < 0.74)
                                        timeout = 100;
                                    else if (waitingRatio < 0.99)
                                        timeout = 10;
                                }

                                // The timeout also forces a retry: a ReadData call that lost the
                                // race to another caller returns false without reading, and only
                                // waiting readers call it again.
                                if (!canProceed)
                                    evHasData.WaitOne(timeout);
                            }
                        }
                        finally
                        {
                            Interlocked.Decrement(ref parent.waitingCount);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Thread.MemoryBarrier();
                    exFault = Util.AggregateException(exFault, ex);
                    throw;
                }
                finally
                {
                    // Cleared on every exit. On success SetCanProceed has already cleared it; on
                    // EOS, fault or exception the reader leaves the waiting state here.
                    isWaiting = false;
                    Thread.MemoryBarrier();
                }
            }

            /// <summary>
            /// Copies from the shared buffer into the caller's array until count bytes are copied
            /// or EOS is reached, pulling new chunks through WaitAvailable whenever the window is
            /// empty. Example: with a 300-byte window and count 500, it copies 300, waits, and then
            /// copies 200 from the next chunk.
            /// </summary>
            protected override int GuardedRead(byte[] buffer, int offset, int count)
            {
                try
                {
                    uint counter = parent.readCounter;
                    if (parentCounter != counter)
                    {
                        parentCounter = counter;
                        Thread.MemoryBarrier();
                    }

                    int totalRead = 0;

                    while (count > 0)
                    {
                        CheckFlow();

                        if (IsFaulted)
                        {
                            DebugAssert.TestCode(false, "ABUW");
                            return 0;
                        }

                        ShipAssert.TestCode(!isWaiting && canProceed, "ABUV");
                        int available = MustSync_FastAvailable;

                        if (available <= 0)
                            available = WaitAvailable();

                        available = Math.Min(available, count);

                        // 0 here means end of stream; the bytes copied so far are returned.
                        if (available <= 0)
                            break;

                        Buffer.BlockCopy(parent.buffer, buffOffset, buffer, offset, available);
                        buffOffset += available;
                        position += available;
                        totalRead += available;
                        offset += available;
                        count -= available;
                    }

                    // Reaching the source length sets ReachedEos, which SetFaultedIfNotFinished
                    // uses to tell a reader that finished from one that stopped early.
                    if (position >= length)
                    {
                        DebugAssert.TestCode(position == length, "ABWV");
                        DebugAssert.TestCode(MustSync_FastAvailable == 0, "ABWU");
                        reachedEos = true;
                    }

                    return totalRead;
                }
                catch (Exception ex)
                {
                    exFault = Util.AggregateException(exFault, ex);
                    throw;
                }
            }

            /// <summary>
            /// Hides the base CheckFlow, so every check inside this reader also throws
            /// PelretoTaskAbortException once the parent is stopping.
            /// </summary>
            [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
            private new void CheckFlow()
            {
                base.CheckFlow();

                if (parent.stopSignal)
                    throw new PelretoTaskAbortException();
            }
            #endregion
        }
        #endregion
    }
    #endregion


    #region Class: LogicalVolumeStreamWrapper:Base
    /// <summary>
    /// Stream over a logical volume device. HasExtraSectors records whether the path asked for
    /// extended access, in which case the length was read from the device.
    /// </summary>
    internal class LogicalVolumeStreamWrapper : Win32FileStreamWrapper
    {
        #region Implementation
        internal readonly bool HasExtraSectors;
        #endregion


        #region Constructor
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        private LogicalVolumeStreamWrapper(
            FlowController _flowCtrl, Microsoft.Win32.SafeHandles.SafeFileHandle _handle,
            long _lengthLimit, long _lengthOverride, FileAccess _fileAccess,
            bool _hasExtraSectors, bool _unlockOnDispose) :
            base(
                _flowCtrl, _handle, -1, -1, _lengthLimit, _lengthOverride,
                _fileAccess, true, _unlockOnDispose)
        {
            this.HasExtraSectors = _hasExtraSectors;
        }
        #endregion


        #region OnUnlock
        /// <summary>
        /// Unlocks the volume on dispose when it was locked at creation and the base did not
        /// already handle the unlock; the request goes through the duplicate handle. Returns true
        /// only when the base reported that it handled it.
        /// </summary>
        internal override bool OnUnlock(ref Exception exagg)
        {
            if (base.OnUnlock(ref exagg))
            {
                ShipAssert.TestCode(HasBeenOnUnlock, "ABDY");
                return true;
            }

            if (unlockOnDispose && !HasBeenUnlocked)
            {
                try
                {
                    if (HandleDuplicate != null)
                        Win32.DeviceIoControl_SendEmptyCmd(HandleDuplicate, Win32.EIOControlCode.FsctlUnlockVolume);
                    else
                        DebugAssert.TestCode(false, "ABDX");
                }
                finally
                {
                    // Marked unlocked even if the request throws, so the request is never sent
                    // twice.
                    HasBeenUnlocked = true;
                }
            }

            return false;
        }
        #endregion

        
        #region CreateInstance
        /// <summary>
        /// Opens the volume named by path, which must be a logical volume path in the basic or
        /// extra form. For the extra form the length comes from the device, otherwise from the
        /// drive scan. With lockAccess the volume is locked and then unlocked again on dispose. Any
        /// failure after the handle is opened unlocks and closes it before rethrowing.
        /// </summary>
        internal static LogicalVolumeStreamWrapper CreateInstance
            (
            FlowController flowCtrl, string path,
            FileAccess fileAccess, bool lockAccess
            )
        {
            ShipAssert.TestCode(Win32Path.IsAbsolutePath_Volume(path) &&
                                !Win32Path.IsAbsolutePath_Volume_Physical(path) &&
                                !Win32Path.IsAbsolutePath_Volume_Vss(path) &&
                                !Win32Path.IsAbsolutePath_Drive_Physical(path) &&
                                (Win32Path.IsAbsolutePath_Volume_Logical_Basic(path) ||
                                 Win32Path.IsAbsolutePath_Volume_Logical_Extra(path)), "ABDW");
            Microsoft.Win32.SafeHandles.SafeFileHandle hDevice = null;
            bool wasLocked = false;

            try
            {
                char ch = '\0';
                // Checked on the original path. The conversion below also returns through ch the
                // character that keys the drive scan lookup.
                bool hasExtraSectors = Win32Path.IsAbsolutePath_Volume_Logical_Extra(path);
                path = Win32Path.VolumeUrlToWin32Path(path, out ch);
                hDevice = Win32.CreateFileW(path, Win32.GetFileAccess(fileAccess), FileShare.ReadWrite,
                                            IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero);
                long length, lengthExt;

                // Win32 codes from 1 to 65535 go to ThrowIOExceptionFromWin32Error; other codes,
                // or that call returning, end in a UserException with the same message.
                if (hDevice == null || hDevice.IsInvalid)
                {
                    int err = Marshal.GetLastWin32Error();
                    string str = StringLoader.GetString("Files_CannotAccessVolume");

                    if (err > 0 && err <= ushort.MaxValue)
                        Win32.ThrowIOExceptionFromWin32Error(null, str, err);

                    throw new UserException(str);
                }

                // -1 means unknown. In the basic form, length stays -1 and only the override is
                // set, from the scan.
                length = lengthExt = -1;

                if (hasExtraSectors)
                {
                    // Switched on first for the extra form; if that fails, creation stops with a
                    // user message.
                    if (!Win32.DeviceIoControl_SendEmptyCmd(hDevice, Win32.EIOControlCode.FsctlAllowExtendedDasdIo))
                        throw new UserException(StringLoader.GetString("Files_CannotActivateExtAccess"));

                    Win32.GET_LENGTH_INFORMATION lengthInfo = default(Win32.GET_LENGTH_INFORMATION);
                    using (var lpOutBuffer = Win32.SafeUnmanagedMemPtr.CreateInstance<Win32.GET_LENGTH_INFORMATION>())
                    {
                        // The length the device reports becomes both the limit and the override
                        // given to the base.
                        if (Win32.DeviceIoControl_SendGetCmdAndDestroy<Win32.GET_LENGTH_INFORMATION>(hDevice, Win32.EIOControlCode.DiskGetLengthInfo,
                                                                                                     out lengthInfo, lpOutBuffer.Ptr, -1))
                            length = lengthExt = lengthInfo.Length;
                        else
                            throw new UserException(StringLoader.GetString("Files_CannotGetDriveLength"));
                    }
                }
                else
                {
                    // Prefers the flow controller's cached drive scan and builds a fresh one only
                    // if that is missing.
                    DriveScanner.DrvResult driveInfo = flowCtrl?.LazyDrives?.Get()?.Drives?.Get();
                    if (driveInfo == null)
                    {
                        DebugAssert.TestCode(false, "ABZY");
                        driveInfo = DriveScanner.BuildLazyResult().Get().Drives.Get();
                    }

                    DriveScanner.LogicalVolume lv = null;
                    // If the scan has no entry for the volume, lengthExt stays -1.
                    if (driveInfo.LogicalVolumes.TryGetValue(ch, out lv))
                        lengthExt = lv.Size;
                    else
                        DebugAssert.TestCode(false, "ABZX");
                }

                DebugAssert.TestCode(lengthExt >= 0, "ABZW");

                if (lockAccess)
                {
                    // A failed lock throws, so a wrapper created with lockAccess always holds the
                    // lock.
                    wasLocked = Win32.DeviceIoControl_SendEmptyCmd(hDevice, Win32.EIOControlCode.FsctlLockVolume);

                    if (!wasLocked)
                        throw new UserException("Cannot lock volume.");
                }

                // lockAccess doubles as unlockOnDispose, so the lock is released when the wrapper
                // is disposed.
                return new LogicalVolumeStreamWrapper(flowCtrl, hDevice, length, lengthExt, fileAccess, hasExtraSectors, lockAccess);
            }
            catch (Exception)
            {
                try
                {
                    try
                    {
                        // Only a lock taken by this call is undone, and only on a handle that is
                        // still open. Errors from the unlock are swallowed unless Util says they
                        // must propagate.
                        if (wasLocked)
                        {
                            if (hDevice != null && !hDevice.IsInvalid && !hDevice.IsClosed)
                                Win32.DeviceIoControl_SendEmptyCmd(hDevice, Win32.EIOControlCode.FsctlUnlockVolume);
                        }
                    }
                    catch (Exception ex0)
                    {
                        if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex0))
                            throw;
                    }
                }
                finally
                {
                    Util.VerySafeDispose(ref hDevice);
                }

                // The original exception is rethrown after cleanup.
                throw;
            }
        }
        #endregion
    }
    #endregion
}
