/*
 * Exposes a window handle as a Windows Forms IWin32Window, taken either from a WPF Window through
 * WindowInteropHelper or from a raw handle. A null Window gives IntPtr.Zero.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Interop;
using Pelreto.Shared.Context;

namespace Pelreto.BackupExpert.Pages {
    internal class Win32Window : System.Windows.Forms.IWin32Window {
        private readonly IntPtr hwnd;

        internal Win32Window(Window wnd)
            : this(wnd != null ? new WindowInteropHelper(wnd).Handle : IntPtr.Zero)
        {
        }

        internal Win32Window(IntPtr _hwnd) {
            this.hwnd = _hwnd;
        }

        public IntPtr Handle { get { return this.hwnd; } }
    }
}
