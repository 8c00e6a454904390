using Calabash.Util.Win32;
using System;

namespace Calabash.UI.Behaviors
{
    public partial class CustomTitleBar
    {
        private const int WM_NCHITTEST = 0x84;

        /// <summary>
        /// The window procedure installed in OnLoad: the non-client hit test is answered by
        /// HitTestNCA, so the borders resize the frameless window; every other message goes to the
        /// previous procedure.
        /// </summary>
        private IntPtr WndProc(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam)
        {
            if (msg == WM_NCHITTEST)
            {
                // lParam holds the screen point as two signed 16-bit words, x low and y high;
                // they are negative on a monitor left of or above the primary one.
                var value = lParam.ToInt64();
                var point = new tagPOINT
                {
                    x = unchecked((short)value),
                    y = unchecked((short)(value >> 16))
                };
                return new IntPtr(HitTestNCA(point, hWnd));
            }
            return Win32Helper.CallWindowProc(oldProcess, hWnd, msg, wParam, lParam);
        }
    }
}
