/*
 * Fetches the server's notice once for each Start call, on a pool thread. When the answer holds a
 * non-empty url, that url is published as a NotifyMessage. Any failure is logged and nothing is
 * published, whether it is a network error, a non-success status or a body that is not JSON.
 */
using Calabash.Common;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Business.Common.Messages;
using Ecommerce.Live.Assistant.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Threading.Tasks;

namespace Ecommerce.Live.Assistant.Business
{
    /// <summary>
    /// Asks the server for its notice; a notice's address opens the notice window (NotifyMessage).
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    class NotifyService : INotifyService
    {
        private const string noticeUrl = "http://assistant.example/api/notice";

        private readonly INetworkService networkService;
        private readonly IMessageBus messageBus;
        private readonly ILogger logger;

        public NotifyService(INetworkService networkService, IMessageBus messageBus, ILoggerProvider loggerProvider)
        {
            this.networkService = networkService;
            this.messageBus = messageBus;
            logger = loggerProvider.GetLogger("NotifyService");
        }

        public void Start()
        {
            // Start returns at once, so its caller never learns whether a notice arrived.
            Task.Run(() =>
            {
                try
                {
                    // When the answer has no url field, Value<string> gives null. The check below
                    // treats that like an empty address.
                    var url = JObject.Parse(networkService.Get(noticeUrl)).Value<string>("url");
                    if (!string.IsNullOrEmpty(url))
                    {
                        messageBus.Publish(new NotifyMessage(url));
                    }
                }
                catch (Exception e)
                {
                    logger.Error("公告获取失败：" + e.Message);
                }
            });
        }
    }
}
