using Calabash.Util.Win32;
using System;
using System.Windows;

namespace Calabash.UI.Behaviors
{
    public partial class CustomTitleBar
    {
        private const int WM_NCHITTEST = 0x84;
        private const int WM_SIZE = 0x0005;
        private const int SIZE_RESTORED = 0;
        private const int SIZE_MAXIMIZED = 2;

        /// <summary>
        /// The window procedure installed in OnLoad: the non-client hit test is answered by
        /// HitTestNCA, so the borders resize the frameless window; a size change shows Restore when
        /// maximised and Maximize when restored. Every other message goes to the previous procedure.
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
            if (msg == WM_SIZE && RestoreButton != null && MaximizeButton != null)
            {
                var sizeType = wParam.ToInt64();
                if (sizeType == SIZE_MAXIMIZED || sizeType == SIZE_RESTORED)
                {
                    RestoreButton.Visibility = sizeType == SIZE_MAXIMIZED ? Visibility.Visible : Visibility.Collapsed;
                    MaximizeButton.Visibility = sizeType == SIZE_MAXIMIZED ? Visibility.Collapsed : Visibility.Visible;
                }
            }
            return Win32Helper.CallWindowProc(oldWndProc, hWnd, msg, wParam, lParam);
        }
    }
}
