using System;
using System.IO;
using System.Runtime.CompilerServices;
using Microsoft.Win32.SafeHandles;
using Pelreto.Shared.ErrorHandling;

namespace Pelreto.Shared.Streaming.Wrappers
{
	/// <summary>
	/// Raw stream over a device handle (disk, volume, shadow copy), optionally limited to a byte
	/// range. Reads and writes go through a FileStream that does not own the handle; the handle
	/// itself (HandleDuplicate) stays open for the device commands of the dispose phases and is
	/// closed last. Disposing runs the phases in order - OnPreDispose, OnDoDispose, OnUnlock,
	/// OnUpdate, OnPostDispose - each at most once; a phase returns true when it had already run.
	/// Errors of every phase are collected and thrown together at the end.
	/// </summary>
	internal class Win32FileStreamWrapper : StreamRangeWrapper
	{
		//==========================================================================================

		/// <summary>
		/// Bytes a copy should read from this stream, or -1 for no limit.
		/// </summary>
		internal readonly long LengthLimit;
		/// <summary>
		/// Length to report instead of the handle's own, or -1 to use the stream's length.
		/// </summary>
		internal readonly long LengthOverride;

		protected readonly bool updateOnDispose;
		protected readonly bool unlockOnDispose;

		private SafeFileHandle handleDuplicate;

		internal bool HasBeenOnPreDispose { get; private set; }
		internal bool HasBeenOnDoDispose { get; private set; }
		internal bool HasBeenOnUnlock { get; private set; }
		internal bool HasBeenOnUpdate { get; private set; }
		internal bool HasBeenOnPostDispose { get; private set; }

		internal bool HasBeenUnlocked { get; set; }
		internal bool HasBeenUpdated { get; set; }

		//==========================================================================================

		protected Win32FileStreamWrapper(FlowController _flowCtrl, SafeFileHandle _handle, long _rangeOffset, long _rangeLength, long _lengthLimit, long _lengthOverride, FileAccess _fileAccess, bool _updateOnDispose, bool _unlockOnDispose)
			: base(_flowCtrl, OpenStream(_handle, _fileAccess), _rangeOffset, _rangeLength,
				(_fileAccess & FileAccess.Read) != 0, (_fileAccess & FileAccess.Write) != 0, true, false)
		{
			handleDuplicate = _handle;
			LengthLimit = _lengthLimit;
			LengthOverride = _lengthOverride;
			updateOnDispose = _updateOnDispose;
			unlockOnDispose = _unlockOnDispose;
		}

		/// <summary>
		/// An unbuffered FileStream over the same OS handle that does not close it.
		/// </summary>
		private static Stream OpenStream(SafeFileHandle handle, FileAccess fileAccess)
		{
			ShipAssert.TestCode(handle != null && !handle.IsInvalid && !handle.IsClosed, "ACBD");
			return new FileStream(new SafeFileHandle(handle.DangerousGetHandle(), false), fileAccess, 0, false);
		}

		/// <summary>
		/// The device handle, open until OnPostDispose.
		/// </summary>
		internal SafeFileHandle HandleDuplicate { [MethodImpl(MethodImplOptions.AggressiveInlining)] get { return handleDuplicate; } }

		public override long Length
		{
			get { return LengthOverride >= 0L ? LengthOverride : base.Length; }
		}

		//==========================================================================================

		/// <summary>
		/// Flushes what is still buffered.
		/// </summary>
		internal virtual bool OnPreDispose(ref Exception exagg)
		{
			if (HasBeenOnPreDispose) { return true; }
			HasBeenOnPreDispose = true;

			try { if (stream != null && stream.CanWrite) { stream.Flush(); } }
			catch (Exception ex) { exagg = Util.AggregateException(exagg, ex); }

			return false;
		}

		/// <summary>
		/// Disposes the FileStream; the device handle stays open.
		/// </summary>
		internal virtual bool OnDoDispose(ref Exception exagg)
		{
			if (HasBeenOnDoDispose) { return true; }
			HasBeenOnDoDispose = true;

			Util.VerySafeDisposeEx(ref stream, ref exagg);

			return false;
		}

		/// <summary>
		/// Undoes a lock the factory took; the derived streams send their device command here.
		/// </summary>
		internal virtual bool OnUnlock(ref Exception exagg)
		{
			if (HasBeenOnUnlock) { return true; }
			HasBeenOnUnlock = true;
			return false;
		}

		/// <summary>
		/// Lets the driver refresh what it knows of the device; the derived streams send their
		/// device command here.
		/// </summary>
		internal virtual bool OnUpdate(ref Exception exagg)
		{
			if (HasBeenOnUpdate) { return true; }
			HasBeenOnUpdate = true;
			return false;
		}

		/// <summary>
		/// Closes the device handle.
		/// </summary>
		internal virtual bool OnPostDispose(ref Exception exagg)
		{
			if (HasBeenOnPostDispose) { return true; }
			HasBeenOnPostDispose = true;

			Util.VerySafeDisposeEx(ref handleDuplicate, ref exagg);

			return false;
		}

		protected override void GuardedDispose()
		{
			Exception exagg = null;

			try { OnPreDispose(ref exagg); } catch (Exception ex) { exagg = Util.AggregateException(exagg, ex); }
			try { OnDoDispose(ref exagg); } catch (Exception ex) { exagg = Util.AggregateException(exagg, ex); }
			try { OnUnlock(ref exagg); } catch (Exception ex) { exagg = Util.AggregateException(exagg, ex); }
			try { OnUpdate(ref exagg); } catch (Exception ex) { exagg = Util.AggregateException(exagg, ex); }
			try { OnPostDispose(ref exagg); } catch (Exception ex) { exagg = Util.AggregateException(exagg, ex); }

			if (exagg != null) { throw exagg; }
		}
	}
}
