/*
 * Immutable holder for one URL, fixed at construction.
 */
namespace Ecommerce.Live.Assistant.Business.Common.Messages
{
    internal class NotifyMessage
    {
        public NotifyMessage(string url)
        {
            Url = url;
        }

        public string Url { get; }
    }
}
