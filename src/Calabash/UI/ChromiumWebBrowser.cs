using Calabash.Common;
using Calabash.Util.Win32;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Xilium.CefGlue;

namespace Calabash.UI
{
    /// <summary>
    /// The views' browser. When first loaded, after EventBindToAction has bound the view model's
    /// handlers, it raises WebClientCreated with a new client, so that the handlers can be set, then
    /// creates the browser on Address and raises WebBrowserCreated with it. A later Address loads in
    /// the same browser. The browser is a child of the control's own window, so it is shown,
    /// hidden, sized and closed with the control.
    /// </summary>
    public class ChromiumWebBrowser : HwndHost
    {
        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;
        private const int WS_CLIPCHILDREN = 0x02000000;

        public static readonly DependencyProperty AddressProperty = DependencyProperty.Register(
            nameof(Address), typeof(string), typeof(ChromiumWebBrowser), new PropertyMetadata(null, AddressChanged));

        private ChromiumWebClient client;
        private CefBrowser browser;

        public event EventHandler<ChromiumWebClient> WebClientCreated;

        public event EventHandler<CefBrowser> WebBrowserCreated;

        public ChromiumWebBrowser()
        {
            Loaded += OnLoaded;
        }

        public string Address
        {
            get { return (string)GetValue(AddressProperty); }
            set { SetValue(AddressProperty, value); }
        }

        private static void AddressChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            var control = (ChromiumWebBrowser)obj;
            var address = (string)e.NewValue;
            if (control.browser != null && !string.IsNullOrEmpty(address))
            {
                control.browser.GetMainFrame().LoadUrl(address);
            }
        }

        /// <summary>
        /// Loaded comes again when the view is shown again; the browser is created only once.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (client != null)
            {
                return;
            }
            client = new ChromiumWebClient();
            client.BrowserCreated += OnBrowserCreated;
            WebClientCreated?.Invoke(this, client);
            // The browser's window is sized in device pixels.
            var size = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice.Transform(new Point(ActualWidth, ActualHeight));
            var windowInfo = CefWindowInfo.Create();
            windowInfo.SetAsChild(Handle, new CefRectangle(0, 0, (int)size.X, (int)size.Y));
            CefBrowserHost.CreateBrowser(windowInfo, client, new CefBrowserSettings(), Address);
        }

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            var hwnd = Win32Helper.CreateWindowEx(0, "static", string.Empty, WS_CHILD | WS_VISIBLE | WS_CLIPCHILDREN,
                0, 0, (int)ActualWidth, (int)ActualHeight, hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            return new HandleRef(this, hwnd);
        }

        /// <summary>
        /// The control's window has been moved to the new bounds; the browser fills it.
        /// </summary>
        protected override void OnWindowPositionChanged(Rect rcBoundingBox)
        {
            base.OnWindowPositionChanged(rcBoundingBox);
            if (browser != null)
            {
                Win32Helper.SetWindowPos(browser.GetHost().GetWindowHandle(), IntPtr.Zero, 0, 0,
                    (int)rcBoundingBox.Width, (int)rcBoundingBox.Height, SetWindowPosFlags.NoZOrder | SetWindowPosFlags.NoMove);
            }
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            browser?.GetHost().CloseBrowser(true);
            Win32Helper.DestroyWindow(hwnd.Handle);
        }

        private void OnBrowserCreated(object sender, CefBrowser browser)
        {
            this.browser = browser;
            WebBrowserCreated?.Invoke(this, browser);
        }
    }
}
