/*
 * Mutable holder for a single URL string that can be set after construction.
 */
namespace Ecommerce.Live.Assistant.Business.Common.Messages.TaobaoStreamCode
{
    internal class UrlCheckResult
    {
        public string Url { get; set; }
    }
}
