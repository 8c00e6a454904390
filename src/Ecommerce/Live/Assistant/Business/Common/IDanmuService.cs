namespace Ecommerce.Live.Assistant.Business.Common
{
    interface IDanmuService
    {
        /// <summary>
        /// Connect and Disconnect each act on one room session.
        /// </summary>
        void Connect(IRoomSession roomSession);
        void Disconnect(IRoomSession roomSession);
    }
}
