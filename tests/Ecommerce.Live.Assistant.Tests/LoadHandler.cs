using System.Threading.Tasks;
using Xilium.CefGlue;

namespace Ecommerce.Live.Assistant.Tests
{
    /// <summary>
    /// Completes with the page's status when the browser has loaded it.
    /// </summary>
    sealed class LoadHandler : CefLoadHandler
    {
        internal readonly TaskCompletionSource<int> Loaded = new TaskCompletionSource<int>();

        protected override void OnLoadEnd(CefBrowser browser, CefFrame frame, int httpStatusCode)
        {
            Loaded.TrySetResult(httpStatusCode);
        }
    }
}
