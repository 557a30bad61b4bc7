using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Pelreto.Shared.ErrorHandling;
//---------------------------------------------------------------------------------------------------------------------
namespace Pelreto.Shared
{
    /// <summary>
    /// The Windows functions the program calls directly (kernel32, advapi32, ole32), with the
    /// structures and helpers around them.
    /// </summary>
    internal static class Win32
    {
        internal const uint ERROR_SUCCESS = 0;

        //-----------------------------------------------------------------------------------------------------------------
        #region Process and COM

        /// <summary>
        /// First call of the program: the Win32 parts below run only on Windows.
        /// </summary>
        internal static void CheckContext()
        {
            if (!OperatingSystem.IsWindows())
                throw new PlatformNotSupportedException();
        }

        /// <summary>
        /// True when the process runs with an elevated (administrator) token. When that cannot be
        /// found out, valueIfUnknown is returned.
        /// </summary>
        internal static bool IsUserElevated(bool valueIfUnknown = false)
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                    return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception ex)
            {
                if (Util.DoesInterpretedExceptionHaveToBeReThrown(ref ex))
                    throw;
                return valueIfUnknown;
            }
        }

        internal enum COINIT : uint
        {
            COINIT_MULTITHREADED = 0x0,
        }

        [DllImport("ole32.dll", ExactSpelling = true)]
        private static extern int CoInitializeEx(IntPtr pvReserved, COINIT dwCoInit);

        /// <summary>
        /// Returns the HRESULT of CoInitializeEx; S_OK (0) is to be undone by CoUninitialize.
        /// </summary>
        internal static int CoInitializeExWrapper(COINIT coInit)
        {
            return CoInitializeEx(IntPtr.Zero, coInit);
        }

        [DllImport("ole32.dll", ExactSpelling = true)]
        internal static extern void CoUninitialize();

        [DllImport("ole32.dll", ExactSpelling = true)]
        private static extern int CoGetApartmentType(out int pAptType, out int pAptQualifier);

        private const int APTTYPE_MTA = 1;
        private const int APTTYPEQUALIFIER_IMPLICIT_MTA = 1;

        /// <summary>
        /// True when this thread itself entered the multithreaded apartment (not only implicitly).
        /// </summary>
        internal static bool IsCurrentThreadCoInitializedMultiThreaded
        {
            get
            {
                return CoGetApartmentType(out int aptType, out int aptQualifier) == 0 &&
                       aptType == APTTYPE_MTA && aptQualifier != APTTYPEQUALIFIER_IMPLICIT_MTA;
            }
        }

        #endregion

        //-----------------------------------------------------------------------------------------------------------------
        #region Windows

        [DllImport("user32.dll", EntryPoint = "PostMessageW", SetLastError = true, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool PostMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// processId -1 (ASFW_ANY) lets any process set the foreground window.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool AllowSetForegroundWindow(int processId);

        #endregion

        //-----------------------------------------------------------------------------------------------------------------
        #region Files, mailslots and errors

        [Flags]
        internal enum EFileAccess : uint
        {
            Read = 0x80000000,          // GENERIC_READ
            Write = 0x40000000,         // GENERIC_WRITE
            AllReadWrite = Read | Write,
        }

        internal static EFileAccess GetFileAccess(FileAccess fileAccess)
        {
            switch (fileAccess)
            {
                case FileAccess.Read: return EFileAccess.Read;
                case FileAccess.Write: return EFileAccess.Write;
                case FileAccess.ReadWrite: return EFileAccess.AllReadWrite;
                default: throw new CodeException("ACBE");
            }
        }

        /// <summary>
        /// FileMode, FileShare and FileAttributes carry the Win32 values (dispositions, share
        /// modes, attributes and FILE_FLAG_* bits).
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern SafeFileHandle CreateFileW(string lpFileName, EFileAccess dwDesiredAccess, FileShare dwShareMode,
            IntPtr lpSecurityAttributes, FileMode dwCreationDisposition, FileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern SafeFileHandle CreateMailslotW(string lpName, uint nMaxMessageSize, uint lReadTimeout, IntPtr lpSecurityAttributes);

        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetMailslotInfo(SafeFileHandle hMailslot, IntPtr lpMaxMessageSize, out uint lpNextSize, out uint lpMessageCount, IntPtr lpReadTimeout);

        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool ReadFile(SafeFileHandle hFile, [Out] byte[] lpBuffer, uint nNumberOfBytesToRead, out uint lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool WriteFile(SafeFileHandle hFile, byte[] lpBuffer, uint nNumberOfBytesToWrite, out uint lpNumberOfBytesWritten, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool GetVolumePathNamesForVolumeNameW(string lpszVolumeName, [Out] char[] lpszVolumePathNames, uint cchBufferLength, ref uint lpcchReturnLength);

        /// <summary>
        /// Always throws an IOException carrying HRESULT_FROM_WIN32(err) (FileNotFoundException and
        /// DirectoryNotFoundException for those two errors). "{0}" in fmt becomes the system's
        /// text of the error; a path is put in front.
        /// </summary>
        internal static void ThrowIOExceptionFromWin32Error(string path, string fmt, int err)
        {
            string msg = Util.SafeFormatSimpleString(fmt ?? "{0}", new Win32Exception(err).Message);
            if (path != null)
                msg = path + ": " + msg;
            int hr = unchecked((int)(0x80070000u | ((uint)err & 0xFFFFu)));
            switch (err)
            {
                case 2: throw new FileNotFoundException(msg, path) { HResult = hr };
                case 3: throw new DirectoryNotFoundException(msg) { HResult = hr };
                default: throw new IOException(msg, hr);
            }
        }

        /// <summary>
        /// Throws as ThrowIOExceptionFromWin32Error when the last Win32 error is not 0.
        /// </summary>
        internal static void CheckThrowIOExceptionOnLastWin32Error(string path, string fmt)
        {
            int err = Marshal.GetLastWin32Error();
            if (err != 0)
                ThrowIOExceptionFromWin32Error(path, fmt, err);
        }

        #endregion

        //-----------------------------------------------------------------------------------------------------------------
        #region Device control

        internal enum EIOControlCode : uint
        {
            DiskGetLengthInfo = 0x0007405C,             // IOCTL_DISK_GET_LENGTH_INFO
            DiskGetDiskAttributes = 0x000700F0,         // IOCTL_DISK_GET_DISK_ATTRIBUTES
            DiskSetDiskAttributes = 0x0007C0F4,         // IOCTL_DISK_SET_DISK_ATTRIBUTES
            DiskUpdateProperties = 0x00070140,          // IOCTL_DISK_UPDATE_PROPERTIES
            VolumeGetVolumeDiskExtents = 0x00560000,    // IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS
            FsctlLockVolume = 0x00090018,               // FSCTL_LOCK_VOLUME
            FsctlUnlockVolume = 0x0009001C,             // FSCTL_UNLOCK_VOLUME
            FsctlAllowExtendedDasdIo = 0x00090083,      // FSCTL_ALLOW_EXTENDED_DASD_IO
            FsctlGetCompression = 0x0009003C,           // FSCTL_GET_COMPRESSION
            FsctlSetCompression = 0x0009C040,           // FSCTL_SET_COMPRESSION
        }

        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeviceIoControl(SafeFileHandle hDevice, EIOControlCode dwIoControlCode, IntPtr lpInBuffer, uint nInBufferSize,
            IntPtr lpOutBuffer, uint nOutBufferSize, out uint lpBytesReturned, IntPtr lpOverlapped);

        /// <summary>
        /// A command without input or output.
        /// </summary>
        internal static bool DeviceIoControl_SendEmptyCmd(SafeFileHandle handle, EIOControlCode code)
        {
            return DeviceIoControl(handle, code, IntPtr.Zero, 0, IntPtr.Zero, 0, out uint _, IntPtr.Zero);
        }

        /// <summary>
        /// A command whose output (cb bytes, or the size of T when cb is negative) is written to
        /// buf and then read into value; the unmanaged copy is destroyed afterwards.
        /// </summary>
        internal static bool DeviceIoControl_SendGetCmdAndDestroy<T>(SafeFileHandle handle, EIOControlCode code, out T value, IntPtr buf, int cb = -1) where T : struct
        {
            value = default(T);
            if (cb < 0)
                cb = Marshal.SizeOf<T>();
            if (!DeviceIoControl(handle, code, IntPtr.Zero, 0, buf, checked((uint)cb), out uint _, IntPtr.Zero))
                return false;
            value = Marshal.PtrToStructure<T>(buf);
            Marshal.DestroyStructure<T>(buf);
            return true;
        }

        /// <summary>
        /// A command whose input is value, written to buf first; the unmanaged copy is destroyed
        /// afterwards.
        /// </summary>
        internal static bool DeviceIoControl_SendSetCmdAndDestroy<T>(SafeFileHandle handle, EIOControlCode code, T value, IntPtr buf) where T : struct
        {
            Marshal.StructureToPtr(value, buf, false);
            try
            {
                return DeviceIoControl(handle, code, buf, checked((uint)Marshal.SizeOf<T>()), IntPtr.Zero, 0, out uint _, IntPtr.Zero);
            }
            finally
            {
                Marshal.DestroyStructure<T>(buf);
            }
        }

        /// <summary>
        /// Zeroed unmanaged memory the size of a structure, freed on dispose.
        /// </summary>
        internal sealed class SafeUnmanagedMemPtr : SafeHandleZeroOrMinusOneIsInvalid
        {
            private SafeUnmanagedMemPtr(int cb) : base(true)
            {
                SetHandle(Marshal.AllocHGlobal(cb));
                unsafe { new Span<byte>((void*)handle, cb).Clear(); }
            }

            internal static SafeUnmanagedMemPtr CreateInstance<T>() where T : struct
            {
                return new SafeUnmanagedMemPtr(Marshal.SizeOf<T>());
            }

            internal IntPtr Ptr { get { return handle; } }

            protected override bool ReleaseHandle()
            {
                Marshal.FreeHGlobal(handle);
                return true;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct GET_LENGTH_INFORMATION
        {
            internal long Length;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct GET_DISK_ATTRIBUTES
        {
            internal uint Version;
            internal uint Reserved1;
            internal ulong Attributes;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct SET_DISK_ATTRIBUTES
        {
            internal uint Version;
            internal byte Persist;
            internal byte Reserved1_0, Reserved1_1, Reserved1_2;
            internal ulong Attributes;
            internal ulong AttributesMask;
            internal uint Reserved2_0, Reserved2_1, Reserved2_2, Reserved2_3;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct DISK_EXTENT
        {
            internal uint DiskNumber;
            internal long StartingOffset;
            internal long ExtentLength;
        }

        /// <summary>
        /// Room for MaxExtents extents: a volume spread over more disks makes the query fail.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct VOLUME_DISK_EXTENTS
        {
            internal const int MaxExtents = 32;

            internal uint NumberOfDiskExtents;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = MaxExtents)]
            internal DISK_EXTENT[] Extents;

            internal DISK_EXTENT[] BuildExtents()
            {
                int n = (int)Math.Min(NumberOfDiskExtents, (uint)MaxExtents);
                DISK_EXTENT[] ret = new DISK_EXTENT[n];
                if (n > 0)
                    Array.Copy(Extents, ret, n);
                return ret;
            }
        }

        #endregion

        //-----------------------------------------------------------------------------------------------------------------
        #region Encrypted files (EFS)

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool EncryptFileW(string lpFileName);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, ExactSpelling = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DecryptFileW(string lpFileName, uint dwReserved);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate uint ExportCallback(IntPtr pbData, IntPtr pvCallbackContext, uint ulLength);

        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        internal delegate uint ImportCallback(IntPtr pbData, IntPtr pvCallbackContext, ref uint ulLength);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        internal static extern uint OpenEncryptedFileRawW(string lpFileName, uint ulFlags, out IntPtr pvContext);

        [DllImport("advapi32.dll", ExactSpelling = true)]
        internal static extern uint ReadEncryptedFileRaw(ExportCallback pfExportCallback, IntPtr pvCallbackContext, IntPtr pvContext);

        [DllImport("advapi32.dll", ExactSpelling = true)]
        internal static extern uint WriteEncryptedFileRaw(ImportCallback pfImportCallback, IntPtr pvCallbackContext, IntPtr pvContext);

        [DllImport("advapi32.dll", ExactSpelling = true)]
        internal static extern void CloseEncryptedFileRaw(IntPtr pvContext);

        #endregion
    }
}
