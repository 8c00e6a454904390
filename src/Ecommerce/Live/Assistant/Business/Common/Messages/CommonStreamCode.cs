/*
 * Holds a server URL and stream code pair, set only through the two-argument constructor. The
 * parameterless constructor leaves both null.
 */
namespace Ecommerce.Live.Assistant.Business.Common.Messages
{
    internal class CommonStreamCode
    {
        public CommonStreamCode() { }
        public CommonStreamCode(string serverUrl, string streamCode)
        {
            ServerUrl = serverUrl;
            StreamCode = streamCode;
        }
        public string ServerUrl { get; }

        public string StreamCode { get; }
    }
}
