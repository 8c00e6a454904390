namespace Ecommerce.Live.Assistant.Business.Common
{
    interface ILoginService
    {
        /// <summary>
        /// Supplies the request handler and load handler for the login browser.
        /// </summary>
        IRequestHandler GetWebHandler();
        ILoadHandler GetLoadHandler();
    }
}
