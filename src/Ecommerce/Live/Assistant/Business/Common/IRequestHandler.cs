namespace Ecommerce.Live.Assistant.Business.Common
{
    /// <summary>
    /// A service's browser request handler; the browser's client takes it as a CefRequestHandler.
    /// </summary>
    interface IRequestHandler
    {
    }
}
