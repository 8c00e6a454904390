using Calabash.Common;
using Calabash.Common.UI;
using Calabash.UI;

namespace Ecommerce.Live.Assistant.UI.ViewModels
{
    /// <summary>
    /// The Kuaishou stream-code tab: the helper page at Url in its browser.
    /// </summary>
    [Inject(LifetimeType.Singleton, typeof(IViewModel), "vm.usercontrol.kuaishouStreamCode")]
    class UserControl_KuaishouStreamCode : ViewModel
    {
        private string url;
        public string Url
        {
            get { return url; }
            internal set { url = value; TriggerPropertyChanged(nameof(Url)); }
        }
    }
}
