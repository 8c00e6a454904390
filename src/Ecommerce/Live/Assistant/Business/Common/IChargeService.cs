namespace Ecommerce.Live.Assistant.Business.Common
{
    /// <summary>
    /// Supplies the request handler and load handler for the charge browser.
    /// </summary>
    interface IChargeService
    {
        IRequestHandler GetWebHandler();
        ILoadHandler GetLoadHandler();
    }
}
