/*
 * Opens a read-only stream on a volume shadow copy. A path asking for a new copy of a lettered
 * volume, local or on a network computer, creates a native shadow-copy reader that yields the
 * device path. A path naming an existing copy is resolved to its letter through the drive scan.
 * The length is taken from the scanned volume with that letter. The wrapper owns the native reader
 * and destroys it in OnDoDispose, or at once if creation fails.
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
    #region Class: VssDriveStreamWrapper:Base
    internal class VssDriveStreamWrapper : Win32FileStreamWrapper
    {
        #region Implementation
        /// <summary>
        /// Native reader from CreatePelretoVssReader; stays zero when the path named an existing
        /// copy.
        /// </summary>
        private IntPtr ptrVssReader;
        #endregion


        #region Constructor
        [MethodImplAttribute(MethodImplOptions.AggressiveInlining)]
        private VssDriveStreamWrapper(
            FlowController _flowCtrl, Microsoft.Win32.SafeHandles.SafeFileHandle _handle,
            IntPtr _ptrVssReader, long _lengthOverride)
            : base(_flowCtrl, _handle, -1, -1, -1, _lengthOverride, FileAccess.Read, true, false)
        {
            ShipAssert.TestCode(!_handle.IsInvalid, "ABYY");
            this.ptrVssReader = _ptrVssReader;
        }
        #endregion


        #region CreateShadowCopy
        /// <summary>
        /// Creates a shadow copy of volume wchLetter and returns the device path that the native
        /// call wrote into the buffer. Its exception is also stored in exVss, so a caller running
        /// this on another thread can rethrow it after Join.
        /// </summary>
        static private string CreateShadowCopy(string networkPath, char wchLetter, out IntPtr ptrVss, out Exception exVss)
        {
            ptrVss = IntPtr.Zero;
            exVss = null;

            try
            {
                ShipAssert.TestCode(Win32Path.IsVolumeLetter(wchLetter), "ACAF");
                wchLetter = char.ToUpperInvariant(wchLetter);
                string szDrvToBackup;

                // The target is the administrative share of the letter on networkPath, for example
                // srv and d give \\srv\D$, or otherwise the local root, such as D:\.
                if (!string.IsNullOrEmpty(networkPath))
                    szDrvToBackup = "\\\\" + PathUtils.Windows.FastTrimSep(networkPath) + '\\' + wchLetter.ToString() + '$';
                else
                    szDrvToBackup = wchLetter.ToString() + ':' + '\\';

                StringBuilder lpStrBuffer = new StringBuilder(2000);
                int hr = Win32Vss.CreatePelretoVssReader(szDrvToBackup, out ptrVss, lpStrBuffer, lpStrBuffer.Capacity);

                // A non-negative HRESULT with an empty path or a null reader still counts as
                // failure; ptrVss is cleared so no reader is handed back.
                if (hr < 0 || lpStrBuffer.Length <= 0 || ptrVss.IsNull())
                {
                    ptrVss = IntPtr.Zero;

                    if (hr < 0)
                        throw new IOException(BackupExpert.BakExApplication.GetHResultText((HResults)hr), hr);
                    else
                        throw new IOException("Unexpected error!", hr);
                }

                return lpStrBuffer.ToString();
            }
            catch (Exception ex)
            {
                // The native reader is destroyed before the exception leaves.
                exVss = ex;
                Win32Vss.DestroyPelretoVssReader_Wrapper(ref ptrVss);
                throw;
            }
        }
        #endregion

        #region CreateInstance
        /// <summary>
        /// Accepts only shadow-copy volume paths. The new-copy branch needs both a letter and the
        /// no-old-shadow form, and the existing-copy branch needs neither. Any other combination
        /// sets ch to 0, leaves the length at -1 and opens the path as given.
        /// </summary>
        static internal VssDriveStreamWrapper CreateInstance(FlowController flowCtrl, string path, bool lockAccess)
        {
            ShipAssert.TestCode(Win32Path.IsAbsolutePath_Volume(path) &&
                                Win32Path.IsAbsolutePath_Volume_Vss(path) &&
                                !Win32Path.IsAbsolutePath_Volume_Logical_Basic(path) &&
                                !Win32Path.IsAbsolutePath_Volume_Logical_Extra(path) &&
                                !Win32Path.IsAbsolutePath_Volume_Physical(path) &&
                                !Win32Path.IsAbsolutePath_Drive_Physical(path), "ABYX");
            IntPtr ptrVss = IntPtr.Zero;
            long length = -1;

            try
            {
                string networkPath = null;
                char ch = Win32Path.GetAbsoluteVolumePathLetter_NoOldShadow(path, out networkPath);
                bool isVssNoOldShadow = Win32Path.IsAbsolutePath_Volume_Vss_NoOldShadow_Local(path) || Win32Path.IsAbsolutePath_Volume_Vss_NoOldShadow_Network(path);

                if (Win32Path.IsVolumeLetter(ch) && isVssNoOldShadow)
                {
                    // Create new VSS copy from the volume letter:
                    Exception exVss = null; 

                    // On a thread in the COM multithreaded apartment the native reader is created
                    // directly. Otherwise the work moves to a new guarded thread, whose path,
                    // pointer and exception come back through the captured variables after Join.
                    if (Win32.IsCurrentThreadCoInitializedMultiThreaded)
                    {
                        path = CreateShadowCopy(networkPath, ch, out ptrVss, out exVss);
                    }
                    else
                    {
                        DebugAssert.TestCode(false, "ABYW");
                        FileTask.StartGuardedThread(delegate
                        {
                            path = CreateShadowCopy(networkPath, ch, out ptrVss, out exVss);
                            Thread.MemoryBarrier();
                        }).Join();
                        Thread.MemoryBarrier();
                        // The other thread's exception does not pass through Join, so it is
                        // rethrown here.
                        if (exVss != null)
                            throw exVss;
                    }
                }
                else if (!Win32Path.IsVolumeLetter(ch) && !isVssNoOldShadow)
                {
                    // Look up the volume letter of an existing VSS copy by its path:
                    DriveScanner.VssResult vssInfo = flowCtrl?.LazyDrives?.Get()?.VssCopies?.Get();
                    // Uses the cached shadow-copy scan and builds one only if it is missing; path
                    // is the lookup key, and the letter is the tuple's second item.
                    if (vssInfo == null)
                    {
                        DebugAssert.TestCode(false, "ACAE");
                        vssInfo = DriveScanner.BuildLazyResult().Get().VssCopies.Get();
                    }

                    (DateTime,Char) info = default((DateTime, Char));
                    if (vssInfo.Letters.TryGetValue(path, out info))
                        ch = info.Item2;
                    else
                        DebugAssert.TestCode(false, "ACAD");
                }
                else
                {
                    DebugAssert.TestCode(false, "ACBC");
                    ch = (char)0;
                }

                DebugAssert.TestCode(Win32Path.IsVolumeLetter(ch), "ACAC");
                ch = char.ToUpperInvariant(ch);

                // The length is that of the lettered volume on the computer named by networkPath,
                // taken from the drive scan.
                if (Win32Path.IsVolumeLetter(ch))
                {
                    // Get new VSS copy length from local or remote computer drive scan info from the letter:
                    DriveScanner.Result driveScan = flowCtrl?.LazyDrives?.Get();
                    if (driveScan == null)
                    {
                        DebugAssert.TestCode(false, "ACAB");
                        driveScan = DriveScanner.BuildLazyResult().Get();
                    }

                    DriveScanner.DrvResult driveInfo = driveScan.GetForComputer(networkPath).Get();
                    if (driveInfo != null)
                    {
                        DriveScanner.LogicalVolume volume = null;

                        if (driveInfo.LogicalVolumes.TryGetValue(ch, out volume))
                            length = volume.Size;
                        else
                            DebugAssert.TestCode(false, "ACAA");
                    }
                    else
                        DebugAssert.TestCode(false, "ACBB");
                }

                // A missed lookup leaves length at -1, which is passed on as the override.
                DebugAssert.TestCode(length >= 0, "ABZZ");

                // Open the VSS copy device:
                Microsoft.Win32.SafeHandles.SafeFileHandle hDevice = null;

                // The inner catch closes the handle and the outer catch destroys the native
                // reader, so a failure after the copy was made leaves neither open.
                try
                {
                    hDevice = Win32.CreateFileW(path, Win32.GetFileAccess(FileAccess.Read), FileShare.ReadWrite,
                                                IntPtr.Zero, FileMode.Open, FileAttributes.Normal, IntPtr.Zero);

                    // Codes from 1 to 65535 go to ThrowIOExceptionFromWin32Error; otherwise a
                    // UserException with the same message is thrown.
                    if (hDevice == null || hDevice.IsInvalid)
                    {
                        int err = Marshal.GetLastWin32Error();
                        string str = StringLoader.GetString("Files_CannotAccessVolume");

                        if (err > 0 && err <= ushort.MaxValue)
                            Win32.ThrowIOExceptionFromWin32Error(null, str, err);

                        throw new UserException(str);
                    }

                    // From here on the wrapper owns both the handle and the native reader.
                    return new VssDriveStreamWrapper(flowCtrl, hDevice, ptrVss, length);
                }
                catch (Exception)
                {
                    Util.VerySafeDispose(ref hDevice);
                    throw;
                }
            }
            catch (Exception)
            {
                Win32Vss.DestroyPelretoVssReader_Wrapper(ref ptrVss);
                throw;
            }
        }
        #endregion

        
        #region OnDoDispose
        /// <summary>
        /// Destroys the native reader after the base disposal. A failing HRESULT is added to exagg,
        /// but the result returned is the base's.
        /// </summary>
        internal override bool OnDoDispose(ref Exception exagg)
        {
            bool ok = base.OnDoDispose(ref exagg);

            int hr = Win32Vss.DestroyPelretoVssReader_Wrapper(ref ptrVssReader);
            if (hr < 0)
            {
                DebugAssert.TestCode(false, "ACAQ");
                exagg = Util.AggregateException(exagg, new IOException(BackupExpert.BakExApplication.GetHResultText((HResults)hr), hr));
            }

            return ok;
        }
        #endregion
    }
    #endregion
}
