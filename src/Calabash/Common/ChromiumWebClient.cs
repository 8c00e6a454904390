/*
 * Supplies CEF with the handlers for one browser. The request and load handlers stay null until
 * they are set, and are returned as they are whenever CEF asks. A private life-span handler passes
 * each created browser on to BrowserCreated. Process messages are passed on to
 * ProcessMessageReceived subscribers.
 */
using System;
using Xilium.CefGlue;

namespace Calabash.Common
{
    /// <summary>
    /// The browser's client: its request and load handlers are set from outside, the browser it
    /// gets is reported by BrowserCreated, and messages from the renderer by ProcessMessageReceived.
    /// </summary>
    public class ChromiumWebClient : CefClient
    {
        private readonly LifeSpanHandler lifeSpanHandler;
        private CefRequestHandler requestHandler;
        private CefLoadHandler loadHandler;

        public event EventHandler<CefBrowser> BrowserCreated;

        public event EventHandler<CefProcessMessage> ProcessMessageReceived;

        public ChromiumWebClient()
        {
            // One life-span handler instance is kept for the client's lifetime and holds the
            // client, so it can raise the client's event.
            lifeSpanHandler = new LifeSpanHandler(this);
        }

        public void SetCefRequestHandler(CefRequestHandler handler)
        {
            requestHandler = handler;
        }

        public void SetCefLoadHandler(CefLoadHandler handler)
        {
            loadHandler = handler;
        }

        protected override CefRequestHandler GetRequestHandler()
        {
            return requestHandler;
        }

        protected override CefLoadHandler GetLoadHandler()
        {
            return loadHandler;
        }

        protected override CefLifeSpanHandler GetLifeSpanHandler()
        {
            return lifeSpanHandler;
        }

        /// <summary>
        /// Handled when someone listens.
        /// </summary>
        protected override bool OnProcessMessageReceived(CefBrowser browser, CefFrame frame, CefProcessId sourceProcess, CefProcessMessage message)
        {
            // Copying the delegate first means a subscriber removed between the test and the call
            // cannot cause a NullReferenceException.
            var handler = ProcessMessageReceived;
            handler?.Invoke(this, message);
            // CEF is told the message was handled only when at least one listener existed.
            return handler != null;
        }

        private sealed class LifeSpanHandler : CefLifeSpanHandler
        {
            private readonly ChromiumWebClient client;

            internal LifeSpanHandler(ChromiumWebClient client)
            {
                this.client = client;
            }

            protected override void OnAfterCreated(CefBrowser browser)
            {
                // Raised with the client as sender, so listeners see the ChromiumWebClient and not
                // this nested handler.
                client.BrowserCreated?.Invoke(client, browser);
            }
        }
    }
}
