/*
 * Mutable holder for one validity flag. A new instance reports false until the flag is set.
 */
namespace Ecommerce.Live.Assistant.Business.Common.Messages
{
    internal class UrlCheckResult
    {
        public bool IsValidUrl { get; set; }
    }
}
