/*
 * View model for the charge window. The window first shows the product selector, with the browser
 * collapsed. The select commands build a store URL for a product code; SelectFinish falls back to
 * the first code, announces the URL and swaps the two panels. A ChargeGoodsSuccess message on the
 * bus sets ToClose and raises its change, so the view can react.
 */
using Calabash.Common;
using Calabash.Common.UI;
using Calabash.UI;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Business.Common.Messages;
using Prism.Commands;
using System.Windows;
using System.Windows.Input;
using Xilium.CefGlue;

namespace Ecommerce.Live.Assistant.UI.ViewModels
{
    /// <summary>
    /// A new instance is created per resolution, so each window gets its own URL and visibility
    /// state, and each instance subscribes to ChargeGoodsSuccess anew.
    /// </summary>
    [Inject(LifetimeType.InstancePerDependency, typeof(IViewModel), "vm.chargewindow")]
    class ChargeWindow : ViewModel, IChargeWindow
    {
        private CefBrowser browser;
        private ChromiumWebClient client;

        private string url;
        private bool _toClose=false;

        private IChargeService chargeService;
        private IWorkDirectoryStorage workDirectoryStorage;
        private IMessageBus messageBus;

        public ChargeWindow(IChargeService chargeService, IWorkDirectoryStorage workDirectoryStorage,IMessageBus messageBus)
        {
            this.chargeService = chargeService;
            this.workDirectoryStorage = workDirectoryStorage;
            this.messageBus = messageBus;

            this.messageBus.Subscre<ChargeGoodsSuccess>(e => { this._toClose = true; this.TriggerPropertyChanged(nameof(ToClose)); },9999);
        }

        public bool ToClose => _toClose;

        public string Url { get => url; internal set { url = value; this.TriggerPropertyChanged(nameof(Url)); } }
        /// <summary>
        /// Left at the enum default, Visible, so the selector shows first.
        /// </summary>
        private Visibility selectorVisibility;
        public Visibility SelectorVisibility { get => selectorVisibility; internal set { selectorVisibility = value; this.TriggerPropertyChanged(nameof(SelectorVisibility)); } }
        private Visibility browserVisibility = Visibility.Collapsed;
        public Visibility BrowserVisibility { get => browserVisibility; internal set { browserVisibility = value; this.TriggerPropertyChanged(nameof(BrowserVisibility)); }}

        /// <summary>
        /// Each read returns a new command; the product codes go into the URL unchanged.
        /// </summary>
        public ICommand SelectTaobao { get => new DelegateCommand(() => { setPayUrl("V006"); }); }
        public ICommand SelectDouyin { get => new DelegateCommand(() => { setPayUrl("V008"); }); }
        public ICommand SelectMix { get => new DelegateCommand(() => { setPayUrl("V009"); }); }
        public ICommand SelectFinish { get => new DelegateCommand(() => {
            if (string.IsNullOrEmpty(url))
            {
                setPayUrl("V006");
            }

            // setPayUrl writes the field directly, without notification. The change is announced
            // here once, whether a product was chosen or the default was applied.
            TriggerPropertyChanged(nameof(Url));


            SelectorVisibility = Visibility.Collapsed;
            BrowserVisibility = Visibility.Visible;
        }); }

        /// <summary>
        /// Reads the agent code from the "Vendor"/"Code" entry. For example, product V008 with code
        /// A1 gives the store address followed by ?productId=V008&amp;agentId=A1. Values are
        /// inserted without escaping.
        /// </summary>
        private void setPayUrl(string productId)
        {
            var agentId = string.Empty;

            workDirectoryStorage.GetValue("Vendor", "Code", out agentId);
            url = string.Format("{0}?productId={1}&agentId={2}", "http://assistant.example/api/store", productId, agentId);
        }


        private void OnWebClientCreated(object sender, ChromiumWebClient client)
        {
            var requestHandler = chargeService.GetWebHandler();
            var loadHandler = chargeService.GetLoadHandler();

            this.client = client;
            this.client.SetCefRequestHandler(requestHandler as CefRequestHandler);
            this.client.SetCefLoadHandler(loadHandler as CefLoadHandler);
        }

        private void OnWebBrowserCreated(object sender, CefBrowser browser)
        {
            this.browser = browser;
        }
    }
}
