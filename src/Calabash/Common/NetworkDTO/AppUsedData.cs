using System;

namespace Calabash.Common.NetworkDTO
{
    /// <summary>
    /// How long the program ran, sent to the server at exit.
    /// </summary>
    public class AppUsedData
    {
        public TimeSpan timeLength { get; set; }

        public DateTime endTime { get; set; }
    }

    public enum DanmuType
    {
        Taobao
    }
}
