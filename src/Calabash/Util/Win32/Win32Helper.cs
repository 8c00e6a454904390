using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Calabash.Util.Win32
{
    /// <summary>
    /// The user32 and kernel32 calls of the custom title bar, the browser control and the browser
    /// component.
    /// </summary>
    public static class Win32Helper
    {
        /// <summary>
        /// A window procedure, installed with SetWindowLongPtr(hWnd, GWL_WNDPROC, ...).
        /// </summary>
        public delegate IntPtr Win32WndProcHandler(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "GetWindowLongW")]
        public static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll")]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, SetWindowPosFlags uFlags);

        [DllImport("user32.dll", EntryPoint = "CreateWindowExW", CharSet = CharSet.Unicode)]
        public static extern IntPtr CreateWindowEx(int dwExStyle, string lpClassName, string lpWindowName, int dwStyle, int x, int y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

        [DllImport("user32.dll")]
        public static extern bool DestroyWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Writes the window's screen rectangle, a tagRECT, to lpRect.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, IntPtr lpRect);

        [DllImport("user32.dll", EntryPoint = "CallWindowProcW")]
        public static extern IntPtr CallWindowProc(IntPtr lpPrevWndFunc, IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("kernel32.dll", EntryPoint = "GetModuleFileNameW")]
        private static extern int NativeGetModuleFileName(IntPtr hModule, IntPtr lpFilename, int nSize);

        /// <summary>
        /// Sets a 32-bit window value such as the style (index -16); the style bits fit in the low
        /// 32 bits, which are what the window keeps.
        /// </summary>
        public static int SetWindowLong(IntPtr hWnd, int nIndex, long dwNewLong)
        {
            return SetWindowLong32(hWnd, nIndex, unchecked((int)dwNewLong));
        }

        /// <summary>
        /// Sets a pointer-sized window value such as the window procedure (index -4) and returns the
        /// previous one; 32-bit user32 has no SetWindowLongPtrW, so SetWindowLongW serves there.
        /// </summary>
        public static IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
        {
            if (IntPtr.Size == 8)
            {
                return SetWindowLongPtr64(hWnd, nIndex, dwNewLong);
            }
            return new IntPtr(SetWindowLong32(hWnd, nIndex, dwNewLong.ToInt32()));
        }

        /// <summary>
        /// Writes the path of the process's program into lpFilename and returns its length. Off
        /// Windows there is no kernel32: the path is Environment.ProcessPath, written as UTF-8 with a
        /// terminating zero (what Marshal.PtrToStringAuto reads there), cut to nSize bytes.
        /// </summary>
        public static int GetModuleFileNameW(IntPtr hModule, IntPtr lpFilename, int nSize)
        {
            if (OperatingSystem.IsWindows())
            {
                return NativeGetModuleFileName(hModule, lpFilename, nSize);
            }
            var bytes = Encoding.UTF8.GetBytes(Environment.ProcessPath);
            var length = Math.Min(bytes.Length, nSize - 1);
            Marshal.Copy(bytes, 0, lpFilename, length);
            Marshal.WriteByte(lpFilename, length, 0);
            return length;
        }
    }
}
