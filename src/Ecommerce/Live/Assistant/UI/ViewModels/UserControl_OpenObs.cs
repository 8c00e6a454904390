using Calabash.Common;
using Calabash.Common.UI;
using Calabash.UI;
using System.Windows.Input;

namespace Ecommerce.Live.Assistant.UI.ViewModels
{
    /// <summary>
    /// The OBS multi-push tab: opens the bundled OBS and reports it, with the Taobao stream-code
    /// tab's own OpenObs.
    /// </summary>
    [Inject(LifetimeType.Singleton, typeof(IViewModel), "vm.usercontrol.openobs")]
    class UserControl_OpenObs : ViewModel
    {
        private readonly UserControl_TbStreamCode tbStreamCode;

        public UserControl_OpenObs(UserControl_TbStreamCode tbStreamCode)
        {
            this.tbStreamCode = tbStreamCode;
        }

        public ICommand OpenObs => tbStreamCode.OpenObs;
    }
}
