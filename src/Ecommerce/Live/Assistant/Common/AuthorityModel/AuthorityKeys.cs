/*
 * Keys of the AuthorityUpdate messages for rights that VipService derives from membership.
 */
namespace Ecommerce.Live.Assistant.Common.AuthorityModel
{
    static class AuthorityKeys
    {
        public const string DouyinStreamCode = "douyinStreamCode";
        public const string TaobaoReplay = "taobaoReplay";
    }
}
