/*
 * Brings another process's main window to the front, first restoring it if it is minimized,
 * because activating a minimized window leaves it minimized.
 */
using System;
using System.Runtime.InteropServices;

namespace DocumentKit
{
    public static class ProcessExtension
    {
        private const int SW_RESTORE = 9;
        [DllImport("User32.dll")]
        private static extern bool SetForegroundWindow(IntPtr handle);
        [DllImport("User32.dll")]
        private static extern bool ShowWindow(IntPtr handle, int nCmdShow);
        [DllImport("User32.dll")]
        private static extern bool IsIconic(IntPtr handle);
        public static void MakeFront(this System.Diagnostics.Process process)
        {
            // MainWindowHandle is zero for a process that has no visible main window.
            IntPtr handle = process.MainWindowHandle;
            if (IsIconic(handle)) { ShowWindow(handle, SW_RESTORE); }
            SetForegroundWindow(handle);
        }
    }
}
