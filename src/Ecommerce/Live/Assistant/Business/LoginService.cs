using Calabash.Common;
using Ecommerce.Live.Assistant.Business.Common;
using Xilium.CefGlue;

namespace Ecommerce.Live.Assistant.Business
{
    [Inject(LifetimeType.Singleton)]
    class LoginService : ILoginService
    {
        private readonly ICalabashServiceProvider serviceProvider;

        public LoginService(ICalabashServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        /// <summary>
        /// A new handler for each browser that shows the account page.
        /// </summary>
        public IRequestHandler GetWebHandler()
        {
            return new LoginRequestHandler(serviceProvider);
        }

        /// <summary>
        /// The account page needs no load handler.
        /// </summary>
        public ILoadHandler GetLoadHandler()
        {
            return null;
        }
    }

    /// <summary>
    /// Gives each request its own LoginResourceRequestHandler, which watches for the login callback.
    /// </summary>
    class LoginRequestHandler : CefRequestHandler, IRequestHandler
    {
        private readonly ICalabashServiceProvider serviceProvider;

        public LoginRequestHandler(ICalabashServiceProvider serviceProvider)
        {
            this.serviceProvider = serviceProvider;
        }

        protected override CefResourceRequestHandler GetResourceRequestHandler(CefBrowser browser, CefFrame frame, CefRequest request, bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            return serviceProvider.GetService<LoginResourceRequestHandler>();
        }
    }
}
