namespace Calabash.Platform.Model
{
    /// <summary>
    /// One danmu item of a live room, sent by a viewer.
    /// </summary>
    public abstract class DanmuMessage
    {
        public UserInfo FromUser { get; set; }
    }

    /// <summary>
    /// A viewer's chat line.
    /// </summary>
    public class ChatMessage : DanmuMessage
    {
        public string Text { get; set; }
    }

    /// <summary>
    /// A viewer entered the room.
    /// </summary>
    public class JoinRoomMessage : DanmuMessage
    {
    }

    /// <summary>
    /// A viewer sent a gift.
    /// </summary>
    public class SendGiftMessage : DanmuMessage
    {
    }

    /// <summary>
    /// A viewer followed the anchor.
    /// </summary>
    public class FollowMessage : DanmuMessage
    {
    }

    /// <summary>
    /// A notice shown in the room.
    /// </summary>
    public class NoticeMessage : DanmuMessage
    {
    }
}
