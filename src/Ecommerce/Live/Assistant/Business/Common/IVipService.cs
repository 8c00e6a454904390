namespace Ecommerce.Live.Assistant.Business.Common
{
    interface IVipService
    {
        UserInfo GetUserInfo();
        /// <summary>
        /// Null before the first successful fetch, and for any platform that is not known.
        /// </summary>
        VipInfo GetVipInfo(string platform);
    }
}
