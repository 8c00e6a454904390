/*
 * Holds one URL, set by the constructor and read-only afterwards.
 */
namespace Ecommerce.Live.Assistant.Business.Common.Messages
{
    internal class ChargeGoodsSelected
    {
        public string Url { get; }

        public ChargeGoodsSelected(string url)
        {
            Url = url;
        }
    }
}
