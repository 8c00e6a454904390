namespace Calabash.Protocol.Common
{
    /// <summary>
    /// The first message that a server sends on a new connection.
    /// </summary>
    public class WelcomeResp : IMessage
    {
    }
}
