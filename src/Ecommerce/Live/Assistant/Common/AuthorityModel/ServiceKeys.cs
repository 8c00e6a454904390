/*
 * Key under which VipService announces the VIP right, which follows the Taobao membership.
 */
namespace Ecommerce.Live.Assistant.Common.AuthorityModel
{
    static class ServiceKeys
    {
        public const string VIP = "vip";
    }
}
