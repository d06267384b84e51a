/*
 * Declares user32 and kernel32 window and thread functions through P/Invoke. These let managed
 * code restore a window, bring it to the foreground, and look up or attach thread input queues.
 */
using SolviDor.Logging;
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Forms;

namespace RenvoDex.Forms
{
    public static class Win32
    {
        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(nint hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(nint hWnd, int nCmdShow);
        /// <summary>
        /// ShowWindow command value that restores a minimized or maximized window to its normal
        /// size and position.
        /// </summary>
        public const int SW_RESTORE = 9;

        [DllImport("user32.dll")]
        public static extern uint GetWindowThreadProcessId(nint hWnd, nint ProcessId);

        [DllImport("kernel32.dll")]
        public static extern uint GetCurrentThreadId();

        [DllImport("user32.dll")]
        public static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("user32.dll")]
        public static extern nint GetForegroundWindow();
    }
}
