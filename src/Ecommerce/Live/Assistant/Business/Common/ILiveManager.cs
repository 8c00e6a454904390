namespace Ecommerce.Live.Assistant.Business.Common
{
    /// <summary>
    /// Gives the replay browser the request handler that captures the replay address.
    /// </summary>
    interface ILiveManager
    {
        IRequestHandler GetWebHandler();
    }
}
