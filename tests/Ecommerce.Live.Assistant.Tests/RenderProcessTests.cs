/*
 * Serves one HTML page from an HttpListener on a free loopback port and initializes CEF with
 * draleno's App. The test opens the page and waits for a 200 load. It then sends the renderer a
 * process message named eval-1, whose first argument is a script as UTF-8 bytes. The reply must
 * come back through the client's ProcessMessageReceived with the same name and the script's string
 * result.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Calabash.Common;
using Xilium.CefGlue;
using Xunit;

namespace Ecommerce.Live.Assistant.Tests
{
    /// <summary>
    /// The render process: a script sent by the browser process is evaluated by draleno's
    /// render-process handler and its string result comes back to the client under the message's name.
    /// In the collection of the tests that set HttpClient.DefaultProxy, which would otherwise take the
    /// page request.
    /// </summary>
    [Collection("HttpClient.DefaultProxy")]
    public class RenderProcessTests
    {
        [Fact]
        public async Task ScriptResultComesBackToTheClient()
        {
            // FreePort only suggests a port. The listener below then binds it.
            var port = FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            // The listener answers exactly one request. This task is not awaited, and disposing
            // the listener ends it.
            _ = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                var page = Encoding.UTF8.GetBytes("<html><body>page</body></html>");
                context.Response.ContentType = "text/html";
                await context.Response.OutputStream.WriteAsync(page);
                context.Response.Close();
            });

            CefRuntime.Initialize(new CefMainArgs(new string[0]), new CefSettings(), new draleno.Business.App(), IntPtr.Zero);
            var client = new ChromiumWebClient();
            var loadHandler = new LoadHandler();
            client.SetCefLoadHandler(loadHandler);
            var created = new TaskCompletionSource<CefBrowser>();
            var reply = new TaskCompletionSource<CefProcessMessage>();
            // Both events complete their tasks only once, so later events are ignored.
            client.BrowserCreated += (sender, browser) => created.TrySetResult(browser);
            client.ProcessMessageReceived += (sender, message) => reply.TrySetResult(message);

            CefBrowserHost.CreateBrowser(CefWindowInfo.Create(), client, new CefBrowserSettings(), $"http://127.0.0.1:{port}/");
            var cefBrowser = await created.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The page must load with status 200 before the script is sent.
            Assert.Equal(200, await loadHandler.Loaded.Task.WaitAsync(TimeSpan.FromSeconds(10)));

            var request = CefProcessMessage.Create("eval-1");
            // The script travels as UTF-8 bytes in a binary value. JavaScript adds from the left,
            // so 'a' + 1 gives "a1" and then "a12".
            request.Arguments.SetBinary(0, CefBinaryValue.Create(Encoding.UTF8.GetBytes("'a' + 1 + 2")));
            cefBrowser.GetMainFrame().SendProcessMessage(CefProcessId.Renderer, request);

            var response = await reply.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("eval-1", response.Name);
            Assert.Equal("a12", response.Arguments.GetString(0));
        }

        /// <summary>
        /// Binding port 0 makes the system choose a free port. The probe is stopped at once so the
        /// port can be reused.
        /// </summary>
        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
