/*
 * Imports, by its GUID, the COM interface through which an object receives an owner window handle.
 */
using System;
using System.Runtime.InteropServices;
namespace Pelreto.BackupExpert
{
    [ComImport, Guid("3E68D4BD-7135-4D10-8018-9FB6D9F33FA1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IInitializeWithWindow
    {
        void Initialize(IntPtr hwnd);
    }
}
