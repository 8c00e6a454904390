using Calabash.Platform.Model;

namespace Ecommerce.Live.Assistant.Business.Common
{
    /// <summary>
    /// One danmu room: its settings, and the danmu that its daemon session hands on.
    /// </summary>
    interface IRoomSession
    {
        delegate void Handler<T>(T e);

        int RoomIndex { get; }
        string PlatformId { get; set; }
        string RoomId { get; set; }
        string KeyWords { get; set; }
        string BlackWords { get; set; }
        string DingVoice { get; set; }
        bool RoomConnected { get; set; }

        event Handler<ProtocolPreparedEventArgs> OnOpen;
        event Handler<JoinRoomMessage> OnJoinRoom;
        event Handler<UltraChatMessage> OnChatMessage;

        void OpenProcess(ProtocolPreparedEventArgs e);
        void JoinRoomProcess(JoinRoomMessage e);
        void ChatMessageProcess(ChatMessage msg);
    }
}
