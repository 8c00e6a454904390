/*
 * Exposes the charge page's browser handlers and turns its two events into message-bus messages. A
 * chosen goods URL is published as ChargeGoodsSelected and a finished charge as RefreshAuthority.
 * Both publishes log and swallow any exception, so callers never see a bus failure.
 */
using Calabash.Common;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Common.AuthorityModel.Message;
using Ecommerce.Live.Assistant.Business.Common.Messages;
using System;

namespace Ecommerce.Live.Assistant.Business
{
    [Inject(LifetimeType.Singleton)]
    class ChargeService : IChargeService
    {
        private readonly ILogger log;
        private readonly IMessageBus messageBus;
        private readonly ICalabashServiceProvider serviceProvider;

        private ChargeRequestHandler handler;
        private ChargeLoadHandler loadHandler;
        /// <summary>
        /// Both handlers come from the container, and this service is a singleton, so every caller
        /// of GetWebHandler and GetLoadHandler gets the same two instances.
        /// </summary>
        public ChargeService(ICalabashServiceProvider serviceProvider, ILoggerProvider loggerProvider, IMessageBus messageBus, ChargeRequestHandler handler, ChargeLoadHandler loadHandler)
        {
            this.log = loggerProvider.GetLogger(this.GetType().Name);
            this.messageBus = messageBus;
            this.serviceProvider = serviceProvider;
            this.handler = handler;
            this.loadHandler = loadHandler;
        }

        public void NavigateUrl(string url)
        {
            try
            {
                messageBus.Publish(new ChargeGoodsSelected(url));
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }
        }
        public void ChargeSuccess()
        {
            try
            {
                // Carries no payload; what gets reloaded is up to the RefreshAuthority listeners.
                messageBus.Publish(new RefreshAuthority());
            }
            catch (Exception e)
            {
                log.Error(e.ToString());
            }

        }

        public IRequestHandler GetWebHandler()
        {
            return handler;
        }

        public ILoadHandler GetLoadHandler()
        {
            return loadHandler;
        }
    }
}
