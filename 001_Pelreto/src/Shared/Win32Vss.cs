/*
 * Declares native entry points in PelretoVss.dll for a reader created for a volume path and for an
 * enumerator whose entries give volume text, shadow text and a timestamp. Each reader or
 * enumerator is an opaque IntPtr that a Create call returns and a Destroy call releases. Strings
 * come back through StringBuilder buffers that the caller allocates, and every call returns an int
 * status from the native side. The reader's Destroy call is private; callers release a reader
 * through DestroyPelretoVssReader_Wrapper, which also clears their pointer.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Pelreto.Shared;
using Pelreto.Shared.ErrorHandling;
//---------------------------------------------------------------------------------------------------------------------
namespace Pelreto.Shared
{
    /// <summary>
    /// With CharSet.Unicode and LPWStr marshaling, each StringBuilder travels as a UTF-16 buffer.
    /// The native side can fill only the capacity the caller gave the builder, so each capacity
    /// must be set before the call, alongside its matching int size argument.
    /// </summary>
    internal static class Win32Vss
    {
        //-----------------------------------------------------------------------------------------------------------------
        [DllImport("PelretoVss.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern int CreatePelretoVssReader(
            [In]
            [MarshalAs(UnmanagedType.LPWStr)]
            string strVolumePath,
            out IntPtr ptrShadow,
            [Out]
            [MarshalAs(UnmanagedType.LPWStr)]
            StringBuilder strbShadowPath,
            int cchCount
            );
        //-----------------------------------------------------------------------------------------------------------------
        [DllImport("PelretoVss.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I4)]
        private static extern int DestroyPelretoVssReader(ref IntPtr ptr);
        //-----------------------------------------------------------------------------------------------------------------
        [DllImport("PelretoVss.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern int CreatePelretoVssEnumerator(out IntPtr ptrEnumerator);
        //-----------------------------------------------------------------------------------------------------------------
        [DllImport("PelretoVss.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern int DestroyPelretoVssEnumerator(ref IntPtr ptr);
        //-----------------------------------------------------------------------------------------------------------------
        [DllImport("PelretoVss.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern int GetPelretoVssEnumeratorCount(IntPtr ptrEnumerator, out int iCount);
        //-----------------------------------------------------------------------------------------------------------------
        [DllImport("PelretoVss.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.I4)]
        internal static extern int GetPelretoVssEnumeratorData(
            IntPtr ptrEnumerator,
            int iIndex,
            [Out]
            [MarshalAs(UnmanagedType.LPWStr)]
            StringBuilder strbVolume,
            int cchVolume,
            [Out]
            [MarshalAs(UnmanagedType.LPWStr)]
            StringBuilder strbShadow,
            int cchShadow,
            out long lTimestamp
            );
        //-----------------------------------------------------------------------------------------------------------------
        internal static int DestroyPelretoVssReader_Wrapper(ref IntPtr ptrVss)
        {
            try
            {
                // The pointer is passed by ref so the native side can clear it, and the debug
                // assertion checks that it did.
                int result = DestroyPelretoVssReader(ref ptrVss);
                DebugAssert.TestCode(ptrVss.IsNull(), "ACAP");
                return result;
            }
            finally
            {
                // The finally block zeroes the caller's pointer even when the native call throws.
                // After this wrapper the variable holds zero whether the call succeeded, failed or
                // threw.
                ptrVss = IntPtr.Zero;
            }
        }
        //-----------------------------------------------------------------------------------------------------------------
    }
}
//---------------------------------------------------------------------------------------------------------------------
