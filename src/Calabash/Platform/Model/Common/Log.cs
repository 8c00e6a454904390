namespace Calabash.Platform.Model.Common
{
    /// <summary>
    /// A report that the daemon sends about a room.
    /// </summary>
    public class Log
    {
    }
}
