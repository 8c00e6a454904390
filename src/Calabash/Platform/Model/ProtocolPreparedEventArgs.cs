using System;

namespace Calabash.Platform.Model
{
    /// <summary>
    /// What the daemon knows of a room once it is open.
    /// </summary>
    public class ProtocolPreparedEventArgs : EventArgs
    {
        public UserInfo AnchorInfo { get; set; }
    }
}
