/*
 * Shows a volume as one contiguous stream made of its extents, which are byte ranges on one or
 * more physical disks. The factory opens the volume, reads its length, can lock it, and queries
 * its disk extents. It opens one range-limited PhysicalDriveStreamWrapper per extent, placed at
 * increasing logical offsets whose sum must equal the volume length. Reads, writes and Position
 * map a logical position to segIndex plus that segment stream's own position, moving to the next
 * segment at a boundary. Each dispose phase flushes, forwards the phase to every segment while
 * collecting exceptions in exagg, and finally unlocks the volume and disposes the segments, all
 * under syncObj.
 */
using System;
using System.IO;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SystemFile = System.IO.File;
using Microsoft.Win32.SafeHandles;
using Pelreto.Shared.ErrorHandling;
using Pelreto.Shared.FileSystem;

namespace Pelreto.Shared.Streaming.Wrappers
{
	internal class PhysicalVolumeStreamWrapper : Win32FileStreamWrapper
	{
		//==========================================================================================

		private Segment[] segments;
		/// <summary>
		/// Total logical length: the last segment's offset plus its length.
		/// </summary>
		private long length;
		/// <summary>
		/// Index of the segment holding the current position; the offset within it is that segment
		/// stream's Position.
		/// </summary>
		private int segIndex;

		//Constructor, hidden, inaccessible from outside, not static.
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private PhysicalVolumeStreamWrapper(FlowController _flowCtrl, SafeFileHandle _handle, long _lengthOverride, FileAccess _fileAccess,
			ref Segment[] _segments, bool _unlockOnDispose)
			: base(_flowCtrl, _handle, -1L, -1L, -1L, _lengthOverride, _fileAccess, false, _unlockOnDispose)
		{
			// The first segment must start at 0, and the loop requires each segment to end where
			// the next begins. For example, (0,100) and (100,50) give a length of 150.
			ShipAssert.TestCode(_segments != null && _segments.Length >= 1 && _segments[0] != null && _segments[0].Offset == 0L, "ABEU");
			for (int i = 0; i < _segments.Length; ++i)
			{
				ShipAssert.TestCode(_segments[i] != null && _segments[i].Offset >= 0L && _segments[i].Length >= 0L, "ABET");
				if ((i + 1) < _segments.Length) { ShipAssert.TestCode(_segments[i].Offset <= _segments[i + 1].Offset && checked(_segments[i].Offset + _segments[i].Length == _segments[i + 1].Offset), "ABES"); }
			}
			length = checked(_segments.Last().Offset + _segments.Last().Length);

			// Taking the array and nulling the caller's reference stops the factory's finally from
			// disposing segments this instance now owns.
			segments = _segments; _segments = null;
		}

		//==========================================================================================

		internal override bool IsValid { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return segments.SafeLength() > 0; } }

		/// <summary>
		/// Each segment gets the phase inside its own try, so one failing segment does not skip the
		/// others; its exception is added to exagg.
		/// </summary>
		internal override bool OnPreDispose(ref Exception exagg)
		{
			if (base.OnPreDispose(ref exagg)) { ShipAssert.TestCode(HasBeenOnPreDispose, "ABER"); return true; }

			if (segments != null)
			{
				TryFlush();
				for (int i = 0; i < segments.Length; ++i)
				{
					try { segments[i].Stream.OnPreDispose(ref exagg); }
					catch (Exception ex) { exagg = Util.AggregateException(exagg, ex); }
				}
			}

			return false;
		}

		internal override bool OnDoDispose(ref Exception exagg)
		{
			if (base.OnDoDispose(ref exagg)) { ShipAssert.TestCode(HasBeenOnDoDispose, "ABEQ"); return true; }

			if (segments != null)
			{
				TryFlush();
				for (int i = 0; i < segments.Length; ++i)
				{
					try { segments[i].Stream.OnDoDispose(ref exagg); }
					catch (Exception ex) { exagg = Util.AggregateException(exagg, ex); }
				}
			}

			return false;
		}

		internal override bool OnUnlock(ref Exception exagg)
		{
			if (base.OnUnlock(ref exagg)) { ShipAssert.TestCode(HasBeenOnUnlock, "ABEP"); return true; }

			if (segments != null)
			{
				TryFlush();
				for (int i = 0; i < segments.Length; ++i)
				{
					try { segments[i].Stream.OnUnlock(ref exagg); }
					catch (Exception ex) { exagg = Util.AggregateException(exagg, ex); }
				}
			}

			// The volume is unlocked only after every segment has run its unlock phase, and the
			// finally flag limits this to one attempt.
			if (unlockOnDispose && !HasBeenUnlocked)
			{
				try
				{
					Win32.DeviceIoControl_SendEmptyCmd(HandleDuplicate, Win32.EIOControlCode.FsctlUnlockVolume);
				}
				finally { HasBeenUnlocked = true; }
			}

			return false;
		}

		internal override bool OnUpdate(ref Exception exagg)
		{
			if (base.OnUpdate(ref exagg)) { ShipAssert.TestCode(HasBeenOnUpdate, "ABEO"); return true; }

			if (segments != null)
			{
				TryFlush();
				for (int i = 0; i < segments.Length; ++i)
				{
					try { segments[i].Stream.OnUpdate(ref exagg); }
					catch (Exception ex) { exagg = Util.AggregateException(exagg, ex); }
				}
			}

			// The volume sends no update command of its own; setting the flag marks the phase as
			// done.
			if (updateOnDispose && !HasBeenUpdated)
			{
				HasBeenUpdated = true;
			}

			return false;
		}

		internal override bool OnPostDispose(ref Exception exagg)
		{
			if (base.OnPostDispose(ref exagg)) { ShipAssert.TestCode(HasBeenOnPostDispose, "ABEN"); return true; }

			if (segments != null)
			{
				TryFlush();
				for (int i = 0; i < segments.Length; ++i)
				{
					try { segments[i].Stream.OnPostDispose(ref exagg); }
					catch (Exception ex) { exagg = Util.AggregateException(exagg, ex); }
				}
				// Segments are disposed only after every segment's post-dispose hook has run;
				// nulling the array makes later hooks and TryFlush do nothing.
				for (int i = 0; i < segments.Length; ++i) { Util.VerySafeDisposeEx(ref segments[i], ref exagg); }
				segments = null;
			}

			return false;
		}

		//==========================================================================================

		//Factory Method, static, accessible from outside

		internal static PhysicalVolumeStreamWrapper CreateInstance(FlowController flowCtrl, string path, FileAccess fileAccess, bool lockAccess)
		{
			// The path must be in physical-volume form and not in physical-drive, VSS or logical
			// form.
			ShipAssert.TestCode(
				!Win32Path.IsAbsolutePath_Drive_Physical(path) &&
				Win32Path.IsAbsolutePath_Volume(path) &&
				!Win32Path.IsAbsolutePath_Volume_Vss(path) &&
				!Win32Path.IsAbsolutePath_Volume_Logical_Basic(path) &&
				!Win32Path.IsAbsolutePath_Volume_Logical_Extra(path) &&
				Win32Path.IsAbsolutePath_Volume_Physical(path),
				"ABEM");

			Win32.SafeUnmanagedMemPtr ptrBuffer = null;
			SafeFileHandle handle = null;
			Segment[] segments = null;
			bool locked = false;

			try
			{
				path = Win32Path.VolumeUrlToWin32Path(path, out char chLetter);
				handle = Win32.CreateFileW(path,
					Win32.GetFileAccess(fileAccess), //binary R/W now
					FileShare.ReadWrite,
					IntPtr.Zero,
					FileMode.Open,
					FileAttributes.Normal,
					IntPtr.Zero);

				if ((handle == null) || handle.IsInvalid)
				{
					int lastErr = Marshal.GetLastWin32Error();
					string strEx = StringLoader.GetString("Files_CannotAccessVolume");
					if ((lastErr > 0) && (lastErr <= 65535)) { Win32.ThrowIOExceptionFromWin32Error(null, strEx, lastErr); }
					throw new UserException(strEx);
				}

				// The buffer is sized for the extents structure and reused for the length query;
				// the extents array itself is built afterwards.
				ptrBuffer = Win32.SafeUnmanagedMemPtr.CreateInstance<Win32.VOLUME_DISK_EXTENTS>(); //size of largest data structure to be used
				//allocation of extents has to be delayed, they are unknown yet...

				Win32.GET_LENGTH_INFORMATION vi = new Win32.GET_LENGTH_INFORMATION();
				vi.Length = -1L; //initialize the memory for a later test!
				if (!Win32.DeviceIoControl_SendGetCmdAndDestroy(handle, Win32.EIOControlCode.DiskGetLengthInfo, out vi, ptrBuffer.Ptr))
				{
					vi.Length = -1L; //initialize the memory for a later test!
					throw new UserException(StringLoader.GetString("Files_CannotGetDriveLength"));
				}

				if (lockAccess)
				{
					// The lock is taken before the extents are read; if it fails, locked stays
					// false and the catch block does not try to unlock.
					locked = Win32.DeviceIoControl_SendEmptyCmd(handle, Win32.EIOControlCode.FsctlLockVolume);
					if (!locked)
					{
						throw new UserException("Cannot lock volume.");
					}
				}

				Win32.VOLUME_DISK_EXTENTS ve = new Win32.VOLUME_DISK_EXTENTS();
				if (!Win32.DeviceIoControl_SendGetCmdAndDestroy(handle, Win32.EIOControlCode.VolumeGetVolumeDiskExtents, out ve, ptrBuffer.Ptr))
				{
					throw new UserException(StringLoader.GetString("Files_CannotGetVolumeExtents"));
				}

				Win32.DISK_EXTENT[] extents = ve.BuildExtents();
				if (extents.Length == 0)
				{
					throw new UserException(StringLoader.GetString("Files_VolumeHasNoExtents"));
				}

				long offsetSum = 0L;

				segments = new Segment[extents.Length];
				// For example, an extent on disk 1 at 1048576 with length 500 and one on disk 2 at
				// 0 with length 300 give segments (0,500) and (500,300). offsetSum is then 800,
				// which must equal the volume length.
				for (int i = 0; i < extents.Length; ++i)
				{
					PhysicalDriveStreamWrapper segment = null;
					try
					{
						long rangeOffset = checked((long)extents[i].StartingOffset);
						long rangeLength = checked((long)extents[i].ExtentLength);

						// Each disk stream is opened with lockAccess false, so no disk is taken
						// offline; the only lock is the volume lock.
						segment = PhysicalDriveStreamWrapper.CreateInstance(flowCtrl, "pelreto-bakex://phdrv/" + extents[i].DiskNumber.ToStringInvariant(), rangeOffset, rangeLength, fileAccess, false);
						segments[i] = new Segment(segment, offsetSum, rangeLength);
						// Once stored in the array, the stream is owned by its Segment; the
						// finally disposes it only if building the Segment failed.
						segment = null; //owned by segments
						offsetSum = checked(offsetSum + rangeLength);
					}
					finally { Util.VerySafeDispose(ref segment); }
				}
				// A sum of extent lengths that differs from the reported volume length rejects the
				// volume.
				if (offsetSum != vi.Length) { throw new UserException(StringLoader.GetString("Files_InvalidVolumePartitionInfo")); }

				// The constructor nulls segments through ref, so the finally below skips them on
				// success.
				return new PhysicalVolumeStreamWrapper(flowCtrl, handle, vi.Length, fileAccess, ref segments, lockAccess);
			}
			catch (Exception) //without <ex>
			{
				// On failure, the volume is unlocked only if this call locked it; then the handle
				// is disposed and the first exception is rethrown.
				try
				{
					if (locked && (handle != null) && !handle.IsInvalid && !handle.IsClosed)
					{
						Win32.DeviceIoControl_SendEmptyCmd(handle, Win32.EIOControlCode.FsctlUnlockVolume);
					}
				}
				catch (Exception ex)
				{
					if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) { throw; }
				}

				finally { Util.VerySafeDispose(ref handle); }

				throw;
			}

			finally
			{
				//safe dispose is better! can be null fo exception
				if (segments != null)
				{
					// This only runs on the failure path, where segments were not handed to the
					// constructor.
					for (int i = 0; i < segments.Length; ++i) { Util.VerySafeDispose(ref segments[i]); }
					segments = null;
				}
				// The buffer is only needed during setup and is always freed here.
				Util.VerySafeDispose(ref ptrBuffer);
			}
		}

		//==========================================================================================

		private class Segment : IDisposable
		{
			private PhysicalDriveStreamWrapper stream;
			/// <summary>
			/// Logical start of this segment within the volume, not its offset on the disk.
			/// </summary>
			private long offset;
			private long length;

			internal Segment(PhysicalDriveStreamWrapper _stream, long _offset, long _length)
			{
				ShipAssert.TestCode(_stream != null && _offset >= 0L && _length >= 0L, "ABEV");

				stream = _stream;
				offset = _offset;
				length = _length;
			}

			internal PhysicalDriveStreamWrapper Stream { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return stream; } }
			internal long Offset { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return offset; } }
			internal long Length { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return length; } }

			public void Dispose()
			{
				Util.SafeDispose(ref stream);
				offset = 0L;
				length = 0L;
			}
		}

		//=================================================================================================

		private PhysicalDriveStreamWrapper PosStream { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return segments[segIndex].Stream; } }

		/// <summary>
		/// A linear scan finds the first segment that starts after pos and takes the one before it,
		/// or the last segment if none does. With offsets 0 and 500 and a length of 800: pos 499
		/// gives (0, 499), pos 500 gives (1, 0), and pos 800 gives (1, 300).
		/// </summary>
		private int GetSegIndex(long pos, out long offsetInSegment)
		{
			if (pos < 0L || pos > length) { throw new ArgumentException(); }

			int idx = checked(segments.Length - 1);
			for (int i = 1; i < segments.Length; ++i) //starts from 1 !!!
			{
				if (pos < segments[i].Offset) { idx = i - 1; break; }
			}
			Segment segment = segments[idx];

			long offsInSeg = checked(pos - segment.Offset);
			ShipAssert.TestCode(idx < segments.Length && idx >= 0 && offsInSeg >= 0L, "ABEL");
			// Inside a non-last segment the offset must be strictly below its length; only the
			// last segment may sit at its end, which is end of stream.
			if ((idx + 1) < segments.Length) { ShipAssert.TestCode(offsInSeg < segment.Length, "ABEK"); } else { ShipAssert.TestCode(offsInSeg <= segment.Length, "ABEJ"); }

			offsetInSegment = offsInSeg;

			return idx;
		}

		public override long Length { get { lock (syncObj) { return length; } } }
		public override long Position
		{
			get
			{
				lock (syncObj)
				{
					// Logical position is the segment's start plus how far its stream has
					// advanced.
					Segment seg = segments[segIndex];
					long posInSeg = seg.Stream.Position;
					ShipAssert.TestCode(posInSeg <= seg.Length, "ABEI");
					return checked(seg.Offset + posInSeg);
				}
			}
			set
			{
				lock (syncObj)
				{
					if (value < 0L || value > length) { throw new ArgumentException(cstrInvalidPosition); }

					long offsInSeg;
					int newSegIndex = GetSegIndex(value, out offsInSeg);

					// Seekability is checked before segIndex changes, so a refused seek leaves the
					// position unchanged.
					if (!segments[newSegIndex].Stream.CanSeek) { throw new NotSupportedException(cstrCannotSeek); }

					segIndex = newSegIndex;
					PosStream.SetPosition(offsInSeg);

					SetTestPosition(value);
					// Confirms that the getter rebuilds the same logical position from the new
					// segment and its offset.
					ShipAssert.TestCode(value == Position, "ABEH");
				}
			}
		}

		/// <summary>
		/// Copies up to the rest of the current segment, then moves to the next one at its start,
		/// until count is met or the last segment is used up. A short read from a segment throws.
		/// From position 450 in a 500-byte first segment, reading 100 takes 50 bytes from each
		/// segment and returns 100.
		/// </summary>
		protected override int GuardedRead(byte[] buffer, int offset, int count)
		{
			lock (syncObj)
			{
				if (count == 0) { return 0; }
				if (count < 0) { throw new ArgumentException(); }

				int offs = offset;
				for (; ; )
				{
					PhysicalDriveStreamWrapper segStream = PosStream;
					long segPos = segStream.Position;
					long segLength = segStream.Length;
					long segLeft = checked(segLength - segPos);
					if (segPos < 0L || segLength < 0L || segLeft < 0L || segPos > segLength)
					{
						throw new IOException(cstrOutOfRange); //on read error
					}

					// This is zero at a segment's end, which just moves the loop on to the next
					// segment.
					int cntToRead = checked((int)Math.Min((long)count, segLeft));
					int cntRead = (cntToRead > 0) ? segStream.Read(buffer, offset, cntToRead) : 0;
					if (cntRead != cntToRead) { throw new IOException("Cannot read."); }

					offset = checked(offset + cntRead);
					count = checked(count - cntRead);
					// Stopping at the last segment with count left over returns a partial count at
					// end of volume.
					if (count <= 0 || checked(segIndex + 1 >= segments.Length))
					{
						ShipAssert.TestCode(count >= 0, "ABEE");
						return checked(offset - offs);
					}
					++segIndex; //wasn't null so -> valid idx
					segments[segIndex].Stream.SetPosition(0L);
				}
			}
		}

		/// <summary>
		/// Follows the read loop, but bytes still left after the last segment raise an IOException
		/// instead of a partial write.
		/// </summary>
		protected override void GuardedWrite(byte[] buffer, int offset, int count)
		{
			lock (syncObj)
			{
				if (count == 0) { return; }
				if (count < 0) { throw new ArgumentException(); }

				for (; ; )
				{
					PhysicalDriveStreamWrapper segStream = PosStream;
					long segPos = segStream.Position;
					long segLength = segStream.Length;
					long segLeft = checked(segLength - segPos);
					if (segPos < 0L || segLength < 0L || segLeft < 0L || segPos > segLength)
					{
						throw new IOException(cstrOutOfRange); //write error
					}

					int cntToWrite = checked((int)Math.Min((long)count, segLeft));
					if (cntToWrite > 0)
					{
						segStream.Write(buffer, offset, cntToWrite);

						offset = checked(offset + cntToWrite);
						count = checked(count - cntToWrite);
					}
					if (count <= 0 || checked(segIndex + 1 >= segments.Length))
					{
						if (count > 0) { throw new IOException(cstrOutOfRange); }
						return;
					}
					++segIndex; //wasn't null so -> valid idx
					segments[segIndex].Stream.SetPosition(0L);
				}
			}
		}

		public override void Flush()
		{
			lock (syncObj)
			{
				//not null, segment stream is not disposed here...
				for (int i = 0; i < segments.Length; ++i) { segments[i].Stream.Flush(); }
			}
		}

		/// <summary>
		/// Unlike Flush, this tolerates a null array, null entries and invalid segment streams,
		/// which lets the dispose phases call it at any stage.
		/// </summary>
		public void TryFlush()
		{
			lock (syncObj)
			{
				if (segments == null) { return; }
				for (int i = 0; i < segments.Length; ++i)
				{
					PhysicalDriveStreamWrapper segStream = segments[i]?.Stream;
					if (segStream != null && segStream.IsValid) { segStream.Flush(); }
				}
			}
		}
	}
}
