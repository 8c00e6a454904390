/*
 * Pairs a chat message with a flag that RoomSession sets when the keyword check passes.
 */
using Calabash.Platform.Model;

namespace Ecommerce.Live.Assistant.Business.Common
{
    public class UltraChatMessage
    {
        public ChatMessage chatMsg;
        public bool HasKeyWords;
    }
}
