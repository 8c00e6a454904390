namespace Ecommerce.Live.Assistant.Business.Common
{
    interface IRoomService
    {
        /// <summary>
        /// Sessions come from CreateRoom and are handed back through RemoveRoom.
        /// </summary>
        IRoomSession CreateRoom();
        void RemoveRoom(IRoomSession roomSession);
        void Connect(IRoomSession roomSession);
        void Disconnect(IRoomSession roomSession);
    }
}
