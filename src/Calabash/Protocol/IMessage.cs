namespace Calabash.Protocol
{
    /// <summary>
    /// A message of the daemon protocol.
    /// </summary>
    public interface IMessage
    {
    }
}
