/*
 * View model exposing a single bindable Url, which raises a change notification when set, and has
 * a fixed default value.
 */
using Calabash.Common;
using Calabash.Common.UI;
using Calabash.UI;

namespace Ecommerce.Live.Assistant.UI.ViewModels
{
    [Inject(Calabash.Common.LifetimeType.InstancePerDependency, typeof(IViewModel), "vm.notifywindow")]
    class NotifyWindow: ViewModel,INotifyWindow
    {
        private string _url = "www.baidu.com";
        public string Url
        {
            get=>_url;
            set
            {
                _url = value;
                TriggerPropertyChanged("Url");
            }
        }
    }
}
