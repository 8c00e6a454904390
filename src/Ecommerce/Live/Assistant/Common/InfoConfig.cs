/*
 * Fetches the contact, help and about-us addresses from the server each time UpdateInfo is called,
 * and exposes them as properties. All four are null until the first successful call.
 */
using Calabash.Common;
using Newtonsoft.Json.Linq;
using System;

namespace Ecommerce.Live.Assistant.Common
{
    /// <summary>
    /// Contact and help addresses that the server hands out; they keep their last values when the
    /// server cannot be reached.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    class InfoConfig
    {
        private readonly INetworkService networkService;
        private readonly ILogger logger;

        public InfoConfig(INetworkService networkService, ILoggerProvider loggerProvider)
        {
            this.networkService = networkService;
            logger = loggerProvider.GetLogger("InfoConfig");
        }

        public string QQ { get; private set; }
        public string QQLink { get; private set; }
        public string HelpUrl { get; private set; }
        public string AboutUsUrl { get; private set; }

        public void UpdateInfo()
        {
            try
            {
                // The whole answer is parsed before any property is set. A failed call or a body
                // that is not JSON therefore leaves all four values untouched.
                var info = JObject.Parse(networkService.Get("http://assistant.example/api/info"));
                // Each field is read separately, so a successful answer that lacks a field sets
                // only that property to null.
                QQ = info.Value<string>("qq");
                QQLink = info.Value<string>("qqLink");
                HelpUrl = info.Value<string>("helpUrl");
                AboutUsUrl = info.Value<string>("aboutUsUrl");
            }
            catch (Exception e)
            {
                logger.Error("配置信息获取失败：" + e.Message);
            }
        }
    }
}
