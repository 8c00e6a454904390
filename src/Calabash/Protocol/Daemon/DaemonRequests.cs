namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// Asks for the platforms that the daemon supports.
    /// </summary>
    public class GetSupportPlatformListReq : IDaemonReqMessage
    {
    }

    /// <summary>
    /// Chooses the room of a platform that the connection is about.
    /// </summary>
    public class SelectRoomReq : IDaemonReqMessage
    {
        public string platformId { get; set; }

        public string roomId { get; set; }
    }

    /// <summary>
    /// Opens the selected room and starts its danmu.
    /// </summary>
    public class ConnectRoomReq : IDaemonReqMessage
    {
        public string platformId { get; set; }

        public string room { get; set; }
    }

    /// <summary>
    /// Closes the room of the connection.
    /// </summary>
    public class CloseRoomReq : IDaemonReqMessage
    {
    }
}
