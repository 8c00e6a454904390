using Calabash.Common;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Business.Common.Messages;
using Xilium.CefGlue;

namespace Ecommerce.Live.Assistant.Business
{
    /// <summary>
    /// The charge window's browser handlers, which link the store page to ChargeService. ChargeService
    /// holds them, so they reach it through the provider when they need it.
    /// </summary>
    [Inject(LifetimeType.InstancePerDependency)]
    class ChargeRequestHandler : CefRequestHandler, IRequestHandler
    {
        private readonly ICalabashServiceProvider serviceProvider;

        public ChargeRequestHandler(ICalabashServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        /// <summary>
        /// The store page goes on to the payment page of the goods chosen there.
        /// </summary>
        protected override CefResourceRequestHandler GetResourceRequestHandler(CefBrowser browser, CefFrame frame, CefRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            if (isNavigation && request.Url.Contains("assistant.example/api/store/pay"))
            {
                serviceProvider.GetService<ChargeService>().NavigateUrl(request.Url);
            }
            return null;
        }
    }

    [Inject(LifetimeType.InstancePerDependency)]
    class ChargeLoadHandler : CefLoadHandler, ILoadHandler
    {
        private readonly ICalabashServiceProvider serviceProvider;
        private readonly IMessageBus messageBus;

        public ChargeLoadHandler(ICalabashServiceProvider serviceProvider, IMessageBus messageBus)
        {
            this.serviceProvider = serviceProvider;
            this.messageBus = messageBus;
        }

        /// <summary>
        /// The store shows its paid result only for a paid order; an unpaid one is refused.
        /// </summary>
        protected override void OnLoadEnd(CefBrowser browser, CefFrame frame, int httpStatusCode)
        {
            if (httpStatusCode == 200 && frame.Url.Contains("assistant.example/api/store/paid"))
            {
                serviceProvider.GetService<ChargeService>().ChargeSuccess();
                messageBus.Publish(new ChargeGoodsSuccess());
            }
        }
    }
}
