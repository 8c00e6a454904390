/*
 * Imitates CEF's request and response-filter types and loads one resource as an HttpClient GET.
 * Cookies, redirects, the response filter and the completion callback all pass through the
 * client's handlers.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Xilium.CefGlue
{
    public abstract class CefRequestHandler
    {
        protected internal virtual CefResourceRequestHandler GetResourceRequestHandler(CefBrowser browser, CefFrame frame, CefRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            return null;
        }
    }

    public abstract class CefResourceRequestHandler
    {
        protected internal virtual CefCookieAccessFilter GetCookieAccessFilter(CefBrowser browser, CefFrame frame, CefRequest request)
        {
            return null;
        }

        protected internal virtual CefResponseFilter GetResourceResponseFilter(CefBrowser browser, CefFrame frame, CefRequest request, CefResponse response)
        {
            return null;
        }

        protected internal virtual void OnResourceLoadComplete(CefBrowser browser, CefFrame frame, CefRequest request, CefResponse response, CefUrlRequestStatus status, long receivedContentLength)
        {
        }
    }

    public abstract class CefCookieAccessFilter
    {
    }

    public enum CefResponseFilterStatus
    {
        NeedMoreData,
        Done,
    }

    /// <summary>
    /// Gets the body in chunks; input that a call leaves unread comes again in the next call. A null
    /// input marks the end, and is repeated while the filter needs more room for its output.
    /// </summary>
    public abstract class CefResponseFilter
    {
        protected internal abstract bool InitFilter();

        protected internal abstract CefResponseFilterStatus Filter(UnmanagedMemoryStream dataIn, long dataInSize, out long dataInRead, UnmanagedMemoryStream dataOut, long dataOutSize, out long dataOutWritten);
    }

    public enum CefUrlRequestStatus
    {
        Success,
        Failed,
    }

    public sealed class CefRequest
    {
        internal CefRequest(string url)
        {
            Url = url;
        }

        public string Url { get; }
    }

    public sealed class CefResponse
    {
        internal CefResponse(int status, string mimeType)
        {
            Status = status;
            MimeType = mimeType;
        }

        public int Status { get; }

        public string MimeType { get; }
    }

    /// <summary>
    /// One resource's trip through the client's handlers.
    /// </summary>
    internal static class ResourceLoader
    {
        private const int BufferSize = 32768;

        /// <summary>
        /// Follows redirects as new requests. Body is the filtered body, null when the load failed.
        /// </summary>
        internal static async Task<(string Url, CefResponse Response, byte[] Body)> Load(CefBrowser browser, CefFrame frame, string url, bool isNavigation, string requestInitiator)
        {
            if (browser.IsClosed)
            {
                return (url, null, null);
            }
            var request = new CefRequest(url);
            var disableDefaultHandling = false;
            // In this stub isDownload is always false, and disableDefaultHandling is never read
            // again after the handler may set it.
            var handler = browser.Client.GetRequestHandler()?.GetResourceRequestHandler(browser, frame, request, isNavigation, false, requestInitiator, ref disableDefaultHandling);
            var cookieManager = CefRequestContext.GetGlobalContext().GetCookieManager(null);

            var uri = new Uri(url);
            HttpResponseMessage http;
            byte[] body;
            try
            {
                using var message = new HttpRequestMessage(HttpMethod.Get, uri);
                var cookieHeader = cookieManager.GetCookieHeader(uri);
                if (cookieHeader.Length > 0)
                {
                    message.Headers.Add("Cookie", cookieHeader);
                }
                http = await browser.Http.SendAsync(message);
                body = await http.Content.ReadAsByteArrayAsync();
            }
            catch (Exception)
            {
                handler?.OnResourceLoadComplete(browser, frame, request, new CefResponse(0, null), CefUrlRequestStatus.Failed, 0);
                return (url, null, null);
            }

            var response = new CefResponse((int)http.StatusCode, http.Content.Headers.ContentType?.MediaType);
            if (http.Headers.TryGetValues("Set-Cookie", out var setCookies))
            {
                foreach (var header in setCookies)
                {
                    foreach (System.Net.Cookie cookie in CefCookieManager.Parse(uri, header))
                    {
                        cookieManager.Add(cookie);
                    }
                }
            }
            // The redirect is not reported to the handler, as CEF would report it. The handler
            // sees only a new request for the target, and the tuple carries the final URL.
            if ((int)http.StatusCode / 100 == 3 && http.Headers.Location != null)
            {
                return await Load(browser, frame, new Uri(uri, http.Headers.Location).ToString(), isNavigation, requestInitiator);
            }

            var filter = handler?.GetResourceResponseFilter(browser, frame, request, response);
            var receivedContentLength = body.Length;
            if (filter != null && filter.InitFilter())
            {
                body = Filter(filter, body);
            }
            handler?.OnResourceLoadComplete(browser, frame, request, response, CefUrlRequestStatus.Success, receivedContentLength);
            return (url, response, body);
        }

        /// <summary>
        /// The filter sees at most 32768 bytes of input per call and gets a 32768-byte output
        /// buffer each time.
        /// </summary>
        private static unsafe byte[] Filter(CefResponseFilter filter, byte[] body)
        {
            var output = new MemoryStream();
            var outBuffer = new byte[BufferSize];
            fixed (byte* pIn = body, pOut = outBuffer)
            {
                long position = 0;
                long written;
                while (position < body.Length)
                {
                    var inSize = Math.Min(BufferSize, body.Length - position);
                    using var dataIn = new UnmanagedMemoryStream(pIn + position, inSize);
                    using var dataOut = new UnmanagedMemoryStream(pOut, 0, BufferSize, FileAccess.Write);
                    filter.Filter(dataIn, inSize, out var read, dataOut, BufferSize, out written);
                    output.Write(outBuffer, 0, (int)written);
                    position += read;
                }
                CefResponseFilterStatus status;
                do
                {
                    using var dataOut = new UnmanagedMemoryStream(pOut, 0, BufferSize, FileAccess.Write);
                    status = filter.Filter(null, 0, out _, dataOut, BufferSize, out written);
                    output.Write(outBuffer, 0, (int)written);
                }
                while (status == CefResponseFilterStatus.NeedMoreData && written > 0);
            }
            return output.ToArray();
        }
    }
}
