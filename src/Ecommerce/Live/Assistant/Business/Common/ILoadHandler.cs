namespace Ecommerce.Live.Assistant.Business.Common
{
    /// <summary>
    /// A service's browser load handler; the browser's client takes it as a CefLoadHandler.
    /// </summary>
    interface ILoadHandler
    {
    }
}
