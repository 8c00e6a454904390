/*
 * Stores the user info from UserLoginSuccess. On that message and on RefreshAuthority, it fetches
 * the membership for "taobao" and "douyin". Each fetch builds a new dictionary and swaps it in
 * whole. It then publishes VipUpdate and three AuthorityUpdate messages: the VIP key and the
 * Taobao replay right follow Taobao's remaining days, and the Douyin stream-code right follows
 * Douyin's. A failed fetch publishes nothing.
 */
using Calabash.Common;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Business.Common.Messages;
using Ecommerce.Live.Assistant.Common;
using Ecommerce.Live.Assistant.Common.AuthorityModel;
using Ecommerce.Live.Assistant.Common.AuthorityModel.Message;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Ecommerce.Live.Assistant.Business
{
    /// <summary>
    /// The signed-in account's membership per platform, fetched from the server at login and on
    /// RefreshAuthority; each right that the tabs read is announced as an AuthorityUpdate.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    class VipService : IVipService, IAuthority
    {
        private const string vipUrl = "http://assistant.example/api/vip";

        private readonly INetworkService networkService;
        private readonly IMessageBus messageBus;
        private readonly ILogger logger;

        /// <summary>
        /// Null until the first UserLoginSuccess message.
        /// </summary>
        private UserInfo userInfo;
        /// <summary>
        /// Empty until the first successful fetch, so GetVipInfo returns null for every platform
        /// before then.
        /// </summary>
        private Dictionary<string, VipInfo> vipInfos = new Dictionary<string, VipInfo>();

        public VipService(INetworkService networkService, IMessageBus messageBus, ILoggerProvider loggerProvider)
        {
            this.networkService = networkService;
            this.messageBus = messageBus;
            logger = loggerProvider.GetLogger("VipService");

            // The user info is stored before the fetch, so GetUserInfo already returns it by the
            // time VipUpdate is published.
            messageBus.Subscre<UserLoginSuccess>(e => { userInfo = e.Info; UpdateVip(); }, 1);
            messageBus.Subscre<RefreshAuthority>(e => UpdateVip(), 1);
        }

        public UserInfo GetUserInfo()
        {
            return userInfo;
        }

        public VipInfo GetVipInfo(string platform)
        {
            // An unknown platform, or any platform before the first fetch, gives null instead of
            // throwing.
            vipInfos.TryGetValue(platform, out var vipInfo);
            return vipInfo;
        }

        /// <summary>
        /// A membership that cannot be fetched is logged and the rights stay as they were.
        /// </summary>
        private void UpdateVip()
        {
            try
            {
                var vip = JObject.Parse(networkService.Get(vipUrl));
                // The new entries are built in a separate dictionary and swapped in at the end. A
                // platform missing from the answer therefore throws before vipInfos changes, and
                // readers never see half an update.
                var infos = new Dictionary<string, VipInfo>();
                foreach (var platform in new[] { "taobao", "douyin" })
                {
                    infos[platform] = new VipInfo
                    {
                        ExpireTime = vip[platform].Value<DateTime>("expireTime"),
                        RemainDays = vip[platform].Value<int>("remainDays"),
                        VipType = vip[platform].Value<string>("vipType")
                    };
                }
                vipInfos = infos;
            }
            catch (Exception e)
            {
                logger.Error("会员信息获取失败：" + e.Message);
                return;
            }
            messageBus.Publish(new VipUpdate());
            // The VIP key and the Taobao replay right both depend on the Taobao membership. For
            // example, remainDays 0 sends false for both, and 3 sends true for both.
            messageBus.Publish(new AuthorityUpdate(ServiceKeys.VIP, vipInfos["taobao"].RemainDays > 0));
            messageBus.Publish(new AuthorityUpdate(AuthorityKeys.TaobaoReplay, vipInfos["taobao"].RemainDays > 0));
            messageBus.Publish(new AuthorityUpdate(AuthorityKeys.DouyinStreamCode, vipInfos["douyin"].RemainDays > 0));
        }
    }
}
