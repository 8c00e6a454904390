namespace Calabash.Protocol.Daemon
{
    /// <summary>
    /// A request to the danmu daemon.
    /// </summary>
    public interface IDaemonReqMessage : IMessage
    {
    }

    /// <summary>
    /// A response or event from the danmu daemon.
    /// </summary>
    public interface IDaemonRespMessage : IMessage
    {
    }
}
