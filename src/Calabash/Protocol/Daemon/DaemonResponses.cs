using Calabash.Platform.Model;
using Calabash.Platform.Model.Common;
using System.Collections.Generic;

namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// A platform that the daemon supports.
    /// </summary>
    public class PlatformInfo
    {
        public string Id { get; set; }
    }

    /// <summary>
    /// The platforms that the daemon supports.
    /// </summary>
    public class GetSupportPlatformListResp : IDaemonRespMessage
    {
        public List<PlatformInfo> List { get; set; }
    }

    /// <summary>
    /// The room is selected.
    /// </summary>
    public class SelectRoomResp : IDaemonRespMessage
    {
    }

    /// <summary>
    /// The room is open; its danmu follows.
    /// </summary>
    public class RoomOpenResp : IDaemonRespMessage
    {
        public ProtocolPreparedEventArgs InitData { get; set; }
    }

    /// <summary>
    /// The room could not be opened.
    /// </summary>
    public class RoomOpenErrorResp : IDaemonRespMessage
    {
    }

    /// <summary>
    /// A property of the room changed.
    /// </summary>
    public class PropertyValueChangeResp : IDaemonRespMessage
    {
    }

    /// <summary>
    /// One danmu item, its message of its own type.
    /// </summary>
    public class DanmuItem
    {
        public DanmuMessage data { get; set; }
    }

    /// <summary>
    /// New danmu of the room.
    /// </summary>
    public class DanmuResp : IDaemonRespMessage
    {
        public List<DanmuItem> items { get; set; }
    }

    /// <summary>
    /// The room's gifts changed.
    /// </summary>
    public class GiftListChangedResp : IDaemonRespMessage
    {
        public List<Gift> items { get; set; }
    }

    /// <summary>
    /// A report about the room.
    /// </summary>
    public class ReportResp : IDaemonRespMessage
    {
        public Log report { get; set; }
    }

    /// <summary>
    /// The room is closed.
    /// </summary>
    public class RoomClosedResp : IDaemonRespMessage
    {
    }

    /// <summary>
    /// Debugging output of the daemon.
    /// </summary>
    public class DebugResp : IDaemonRespMessage
    {
    }
}
