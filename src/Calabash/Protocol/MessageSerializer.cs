using Newtonsoft.Json;

namespace Calabash.Protocol
{
    /// <summary>
    /// The framing of the protocol: one message a line of JSON that names its type, and the type of
    /// every member whose value is of a derived type (the danmu items).
    /// </summary>
    public static class MessageSerializer
    {
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto
        };

        /// <summary>
        /// The line without its end, which the writer adds.
        /// </summary>
        public static string ToLine(IMessage message)
        {
            return JsonConvert.SerializeObject(message, typeof(IMessage), settings);
        }

        public static IMessage FromLine(string line)
        {
            return JsonConvert.DeserializeObject<IMessage>(line, settings);
        }
    }
}
