using System;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Jint;

namespace Xilium.CefGlue
{
    /// <summary>
    /// Nothing is drawn, so the window info and browser settings carry nothing: a parent window
    /// given to SetAsChild gets no child.
    /// </summary>
    public sealed class CefWindowInfo
    {
        private CefWindowInfo()
        {
        }

        public static CefWindowInfo Create()
        {
            return new CefWindowInfo();
        }

        public void SetAsChild(IntPtr parentHandle, CefRectangle rect)
        {
        }
    }

    public struct CefRectangle
    {
        public CefRectangle(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public int X { get; }
        public int Y { get; }
        public int Width { get; }
        public int Height { get; }
    }

    public sealed class CefBrowserSettings
    {
    }

    public sealed class CefBrowserHost
    {
        private readonly CefBrowser browser;

        internal CefBrowserHost(CefBrowser browser)
        {
            this.browser = browser;
        }

        /// <summary>
        /// The browser is reported to the client's life-span handler before this returns; its URL
        /// loads in the background.
        /// </summary>
        public static void CreateBrowser(CefWindowInfo windowInfo, CefClient client, CefBrowserSettings settings, string url)
        {
            var browser = new CefBrowser(client);
            client.GetLifeSpanHandler()?.OnAfterCreated(browser);
            if (!string.IsNullOrEmpty(url))
            {
                browser.GetMainFrame().LoadUrl(url);
            }
        }

        /// <summary>
        /// There are no unload handlers to run, so forceClose changes nothing; loads stop.
        /// </summary>
        public void CloseBrowser(bool forceClose)
        {
            browser.IsClosed = true;
            browser.Http.Dispose();
        }

        /// <summary>
        /// The browser draws nothing, so it has no window of its own: the handle is zero.
        /// </summary>
        public IntPtr GetWindowHandle()
        {
            return IntPtr.Zero;
        }

        public void Dispose()
        {
            // No native reference to release.
        }
    }

    public sealed class CefBrowser
    {
        private readonly CefBrowserHost host;
        private readonly CefFrame mainFrame;

        internal CefBrowser(CefClient client)
        {
            Client = client;
            host = new CefBrowserHost(this);
            mainFrame = new CefFrame(this);
        }

        internal CefClient Client { get; }

        /// <summary>
        /// Cookies and redirects are handled by the browser itself, not by HttpClient.
        /// </summary>
        internal HttpClient Http { get; } = new HttpClient(new SocketsHttpHandler { UseCookies = false, AllowAutoRedirect = false });

        internal bool IsClosed { get; set; }

        public CefBrowserHost GetHost()
        {
            return host;
        }

        public CefFrame GetMainFrame()
        {
            return mainFrame;
        }

        public void Dispose()
        {
            // No native reference to release; CloseBrowser ends the browser.
        }
    }

    public sealed class CefFrame
    {
        private static readonly Regex SourcePattern = new Regex("src\\s*=\\s*[\"']([^\"']+)[\"']", RegexOptions.IgnoreCase);

        private readonly CefBrowser browser;
        private Engine engine = new Engine();

        internal CefFrame(CefBrowser browser)
        {
            this.browser = browser;
        }

        public string Url { get; private set; }

        public CefV8Context V8Context
        {
            get { return new CefV8Context(browser, engine); }
        }

        public void LoadUrl(string url)
        {
            Task.Run(() => Navigate(url));
        }

        /// <summary>
        /// Delivered in-process before this returns.
        /// </summary>
        public void SendProcessMessage(CefProcessId targetProcess, CefProcessMessage message)
        {
            if (targetProcess == CefProcessId.Renderer)
            {
                CefRuntime.App?.GetRenderProcessHandler()?.OnProcessMessageReceived(browser, this, CefProcessId.Browser, message);
            }
            else
            {
                browser.Client.OnProcessMessageReceived(browser, this, CefProcessId.Renderer, message);
            }
        }

        /// <summary>
        /// A page that loads gets a new script context; its src="..." resources load before
        /// OnLoadEnd. A failed load ends after OnResourceLoadComplete.
        /// </summary>
        private async Task Navigate(string url)
        {
            var page = await ResourceLoader.Load(browser, this, url, true, string.Empty);
            if (page.Body == null)
            {
                return;
            }
            Url = page.Url;
            engine = new Engine();
            if (page.Response.MimeType == "text/html")
            {
                var pageUri = new Uri(page.Url);
                var origin = pageUri.GetLeftPart(UriPartial.Authority);
                foreach (Match match in SourcePattern.Matches(Encoding.UTF8.GetString(page.Body)))
                {
                    var uri = new Uri(pageUri, match.Groups[1].Value);
                    if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
                    {
                        await ResourceLoader.Load(browser, this, uri.ToString(), false, origin);
                    }
                }
            }
            browser.Client.GetLoadHandler()?.OnLoadEnd(browser, this, page.Response.Status);
        }
    }

    public abstract class CefClient
    {
        protected internal virtual CefRequestHandler GetRequestHandler()
        {
            return null;
        }

        protected internal virtual CefLoadHandler GetLoadHandler()
        {
            return null;
        }

        protected internal virtual CefLifeSpanHandler GetLifeSpanHandler()
        {
            return null;
        }

        protected internal virtual bool OnProcessMessageReceived(CefBrowser browser, CefFrame frame, CefProcessId sourceProcess, CefProcessMessage message)
        {
            return false;
        }
    }

    public abstract class CefLifeSpanHandler
    {
        protected internal virtual void OnAfterCreated(CefBrowser browser)
        {
        }
    }

    public abstract class CefLoadHandler
    {
        protected internal virtual void OnLoadEnd(CefBrowser browser, CefFrame frame, int httpStatusCode)
        {
        }
    }
}
