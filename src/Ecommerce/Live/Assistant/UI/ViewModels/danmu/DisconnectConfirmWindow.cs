/*
 * Backs a confirmation dialog: Cancel only closes the window, and Confirm answers yes through
 * DialogResult.
 */
using Calabash.Common;
using Calabash.Common.UI;
using Calabash.UI;
using Prism.Commands;
using System.Windows;
using System.Windows.Input;

namespace Ecommerce.Live.Assistant.UI.ViewModels.danmu
{
    [Inject(LifetimeType.InstancePerDependency, typeof(IViewModel), "vm.DisconnectConfirmWindow")]
    class DisconnectConfirmWindow : ViewModel
    {
        private IMessageBus messageBus;

        public DisconnectConfirmWindow(IMessageBus messageBus)
        {
            this.messageBus = messageBus;
        }
        /// <summary>
        /// Closing without setting DialogResult makes ShowDialog return false for a modal window.
        /// </summary>
        public ICommand Cancel
        {
            get
            {
                return new DelegateCommand<Window>(window =>
                {
                    window?.Close();
                });
            }
        }
        /// <summary>
        /// Closes the dialog with a yes (DialogResult true), which the danmu manager acts on.
        /// </summary>
        public ICommand Confirm
        {
            get
            {
                // Setting DialogResult closes a window shown with ShowDialog, so no Close call is
                // needed. On a window not shown that way, WPF throws instead.
                return new DelegateCommand<Window>(window =>
                {
                    window.DialogResult = true;
                });
            }
        }

    }
}
