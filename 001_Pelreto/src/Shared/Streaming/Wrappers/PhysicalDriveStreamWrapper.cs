/*
 * Opens a whole physical disk, or a byte range of it, as a stream, and can keep the disk offline
 * while the stream is open. CreateInstance rewrites the path to a device path and opens the
 * handle. It then reads the disk length with DeviceIoControl, checks the requested range and, if
 * locking is asked for, sets the offline attribute unless it is already set. The constructor takes
 * over the handle and the scratch buffer. The dispose hooks then clear the offline attribute, send
 * a properties update and free the buffer, each once.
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
	internal class PhysicalDriveStreamWrapper : Win32FileStreamWrapper
	{
		//==========================================================================================

		private readonly Win32.SafeUnmanagedMemPtr ptrBuffer;

		//Constructor, hidden, inaccessible from outside, not static.
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		private PhysicalDriveStreamWrapper(FlowController _flowCtrl, SafeFileHandle _handle, long _rangeOffset, long _rangeLength, long _lengthLimit, long _lengthOverride, FileAccess _fileAccess, bool _unlockOnDispose, ref Win32.SafeUnmanagedMemPtr _ptrBuffer)
			: base(_flowCtrl, _handle, _rangeOffset, _rangeLength, _lengthLimit, _lengthOverride, _fileAccess, true, _unlockOnDispose)
		{
			// Nulling the caller's reference hands the buffer to this instance, so the factory's
			// finally sees null and does not free a buffer the hooks still use.
			ptrBuffer = _ptrBuffer; _ptrBuffer = null;
		}

		//==========================================================================================

		internal override bool OnUnlock(ref Exception exagg)
		{
			// A true result from the base means this phase was already handled; the flag must then
			// be set and the drive-specific work is skipped.
			if (base.OnUnlock(ref exagg)) { ShipAssert.TestCode(HasBeenOnUnlock, "ABED"); return true; }

			// unlockOnDispose is true only when the factory itself set the offline bit, because it
			// is cleared when the disk was already offline.
			if (unlockOnDispose && !HasBeenUnlocked)
			{
				try
				{
					Win32.SET_DISK_ATTRIBUTES diskAttr = new Win32.SET_DISK_ATTRIBUTES();
					// The Version field carries the structure size; the checked cast throws rather
					// than truncating.
					diskAttr.Version = checked((uint)Marshal.SizeOf<Win32.SET_DISK_ATTRIBUTES>());
					// The mask selects only the offline bit, and Attributes 0 clears it, so other
					// disk attributes are left as they are.
					diskAttr.AttributesMask = 0x1UL; //DISK_ATTRIBUTE_OFFLINE
					diskAttr.Attributes = 0UL;

					// HasBeenUnlocked is set in finally, so a failed attempt is never repeated by
					// a later dispose phase.
					Win32.DeviceIoControl_SendSetCmdAndDestroy(HandleDuplicate, Win32.EIOControlCode.DiskSetDiskAttributes, diskAttr, ptrBuffer.Ptr);
				}
				finally { HasBeenUnlocked = true; }
			}

			return false;
		}

		internal override bool OnUpdate(ref Exception exagg)
		{
			if (base.OnUpdate(ref exagg)) { ShipAssert.TestCode(HasBeenOnUpdate, "ABEC"); return true; }

			if (updateOnDispose && !HasBeenUpdated)
			{
				try
				{
					// An empty update-properties command; the finally flag limits it to one
					// attempt.
					Win32.DeviceIoControl_SendEmptyCmd(HandleDuplicate, Win32.EIOControlCode.DiskUpdateProperties);
				}
				finally { HasBeenUpdated = true; }
			}

			return false;
		}

		internal override bool OnPostDispose(ref Exception exagg)
		{
			if (base.OnPostDispose(ref exagg)) { ShipAssert.TestCode(HasBeenOnPostDispose, "ABEB"); return true; }

			ptrBuffer?.Dispose();

			return false;
		}

		//==========================================================================================

		//Factory Method, static, accessible from outside

		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		internal static PhysicalDriveStreamWrapper CreateInstance(FlowController flowCtrl, string path, FileAccess fileAccess, bool lockAccess)
		{
			// An offset and length of -1 select the whole drive; see the constructor arguments
			// chosen at the end of the other overload.
			return CreateInstance(flowCtrl, path, -1L, -1L, fileAccess, lockAccess);
		}

		internal static PhysicalDriveStreamWrapper CreateInstance(FlowController flowCtrl, string path, long rangeOffset, long rangeLength, FileAccess fileAccess, bool lockAccess)
		{
			// The path must be in physical-drive form and in none of the volume forms.
			ShipAssert.TestCode(
				Win32Path.IsAbsolutePath_Drive_Physical(path) &&
				!Win32Path.IsAbsolutePath_Volume(path) &&
				!Win32Path.IsAbsolutePath_Volume_Vss(path) &&
				!Win32Path.IsAbsolutePath_Volume_Logical_Basic(path) &&
				!Win32Path.IsAbsolutePath_Volume_Logical_Extra(path) &&
				!Win32Path.IsAbsolutePath_Volume_Physical(path),
				"ABEA");

			Win32.SafeUnmanagedMemPtr ptrBuffer = null;
			SafeFileHandle handle = null;
			bool locked = false;

			try
			{
				// Locking opens the handle ReadWrite so the attribute change can be sent, while
				// the stream still gets the caller's fileAccess.
				FileAccess fileAccessEx = lockAccess ? FileAccess.ReadWrite : fileAccess;

				// For example, index 2 becomes \\.\PhysicalDrive2; a negative index keeps the
				// given path and only trips a debug assertion.
				int drNumber = Win32Path.GetAbsolutePhysicalDrivePathIndex(path);
				if (drNumber >= 0)
				{
					path = "\\\\.\\PhysicalDrive" + drNumber.ToStringInvariant();
				}
				else
				{
					DebugAssert.TestCode(false, "ACBA");
				}

				handle = Win32.CreateFileW(path,
					Win32.GetFileAccess(fileAccessEx), //binary R/W now
					FileShare.ReadWrite,
					IntPtr.Zero,
					FileMode.Open,
					FileAttributes.Normal,
					IntPtr.Zero);

				if ((handle == null) || handle.IsInvalid)
				{
					int lastErr = Marshal.GetLastWin32Error();
					string strEx = StringLoader.GetString("Files_CannotAccessPhysDrive");
					// Only error codes in 1..65535 are turned into an IOException carrying the
					// Win32 code; anything else gives a plain UserException.
					if ((lastErr > 0) && (lastErr <= 65535)) { Win32.ThrowIOExceptionFromWin32Error(null, strEx, lastErr); }
					throw new UserException(strEx);
				}

				// This one buffer serves every control call on this handle, including the length
				// and attribute queries.
				ptrBuffer = Win32.SafeUnmanagedMemPtr.CreateInstance<Win32.SET_DISK_ATTRIBUTES>(); //size of largest data structure to be used

				Win32.GET_LENGTH_INFORMATION di = new Win32.GET_LENGTH_INFORMATION();
				di.Length = -1L; //initialize the memory for a later test!
				if (!Win32.DeviceIoControl_SendGetCmdAndDestroy(handle, Win32.EIOControlCode.DiskGetLengthInfo, out di, ptrBuffer.Ptr))
				{
					di.Length = -1L; //initialize the memory for a later test!
					throw new UserException(StringLoader.GetString("Files_CannotGetDriveLength"));
				}

				if (rangeOffset >= 0L)
				{
					// The range must lie inside the disk. On a 1000-byte disk, offset 900 with
					// length 100 passes and length 101 fails; the checked add throws on overflow.
					ShipAssert.TestCode(rangeLength >= 0L && rangeOffset <= di.Length && checked(rangeOffset + rangeLength) <= di.Length, "ABDZ");
				}

				if (lockAccess)
				{
					Win32.GET_DISK_ATTRIBUTES gda = new Win32.GET_DISK_ATTRIBUTES();
					if (!Win32.DeviceIoControl_SendGetCmdAndDestroy(handle, Win32.EIOControlCode.DiskGetDiskAttributes, out gda, ptrBuffer.Ptr))
					{
						throw new UserException(StringLoader.GetString("Files_CannotGetDriveAttr"));
					}

					// If the disk is already offline, it is left alone and lockAccess is cleared,
					// so disposal will not bring it back online.
					if ((gda.Attributes & 0x1UL) != 0x1UL) //DISK_ATTRIBUTE_OFFLINE
					{
						Win32.SET_DISK_ATTRIBUTES diskAttr = new Win32.SET_DISK_ATTRIBUTES();
						diskAttr.Version = checked((uint)Marshal.SizeOf<Win32.SET_DISK_ATTRIBUTES>());
						diskAttr.AttributesMask = 0x1UL;
						diskAttr.Attributes = 0x1UL;

						// locked records that this call set the bit, so the catch block knows to
						// undo it.
						locked = Win32.DeviceIoControl_SendSetCmdAndDestroy(handle, Win32.EIOControlCode.DiskSetDiskAttributes, diskAttr, ptrBuffer.Ptr);
						if (!locked)
						{
							throw new UserException("Cannot lock drive.");
						}
					}
					else
					{
						lockAccess = false; //this wasn't you..., so you won't unlock it...
					}
				}

				// For the whole drive, lengthLimit and lengthOverride are both the disk length.
				// For offset 4096 and length 8192, lengthLimit is -1 and lengthOverride is 8192.
				return new PhysicalDriveStreamWrapper(flowCtrl, handle,
					rangeOffset, rangeLength, //maybe (rangeOffset < 0), so we may use the default .lengthLimit...
					(rangeOffset < 0L) ? di.Length : -1L,
					(rangeOffset < 0L) ? di.Length : rangeLength, //this is lengthOverride
					fileAccess, lockAccess,
					ref ptrBuffer);
			}
			catch (Exception) //not <Exception ex>
			{
				// On failure, the offline bit is cleared only if this call set it and the handle
				// is still open; then the handle is disposed and the first exception is rethrown.
				try
				{
					//Disable offline...
					if (locked && (handle != null) && !handle.IsInvalid && !handle.IsClosed)
					{
						Win32.SET_DISK_ATTRIBUTES diskAttr = new Win32.SET_DISK_ATTRIBUTES();
						diskAttr.Version = checked((uint)Marshal.SizeOf<Win32.SET_DISK_ATTRIBUTES>());
						diskAttr.AttributesMask = 0x1UL;
						diskAttr.Attributes = 0UL;

						Win32.DeviceIoControl_SendSetCmdAndDestroy(handle, Win32.EIOControlCode.DiskSetDiskAttributes, diskAttr, ptrBuffer.Ptr);
					}
				}
				catch (Exception ex)
				{
					// Errors while undoing the lock are swallowed unless the helper says they must
					// propagate.
					if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex)) { throw; }
				}

				finally { Util.VerySafeDispose(ref handle); }

				throw;
			}

			finally { Util.VerySafeDispose(ref ptrBuffer); }
		}
	}
}
