using Calabash.Common;
using System;
using System.Windows;
using Xilium.CefGlue;

namespace Calabash.UI
{
    /// <summary>
    /// The views' browser. When first loaded, after EventBindToAction has bound the view model's
    /// handlers, it raises WebClientCreated with a new client, so that the handlers can be set, then
    /// creates the browser on Address and raises WebBrowserCreated with it. A later Address loads in
    /// the same browser.
    /// </summary>
    public class ChromiumWebBrowser : FrameworkElement
    {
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
            CefBrowserHost.CreateBrowser(CefWindowInfo.Create(), client, new CefBrowserSettings(), Address);
        }

        private void OnBrowserCreated(object sender, CefBrowser browser)
        {
            this.browser = browser;
            WebBrowserCreated?.Invoke(this, browser);
        }
    }
}
