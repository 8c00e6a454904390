/*
 * Adds a success flag and two strings. It is built parameterless, so the inherited ServerUrl and
 * StreamCode stay null.
 */
namespace Ecommerce.Live.Assistant.Business.Common.Messages.DouyinStreamCode
{
    internal class StreamCode : CommonStreamCode
    {
        public bool IsSuccess;
        public string LiveUrl;
        public string LiveCode;
    }
}
