/*
 * Backs the update window. Bus subscriptions drive its state: IgnorableMsg reveals the ignore
 * option, and DownloadProgress moves the progress bar and enables installing only at exactly 100.
 * StartInstallation calls Install and then ends the process, while Ignore and Close both stop the
 * update service before closing the window passed to them.
 */
using Calabash.Common;
using Calabash.Common.UI;
using Calabash.UI;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Common;
using Prism.Commands;
using System;
using System.Windows;
using System.Windows.Input;

namespace Ecommerce.Live.Assistant.UI.ViewModels
{
    [Inject(Calabash.Common.LifetimeType.Singleton, typeof(IViewModel), "vm.updateWindow")]
    class UpdateWindow : ViewModel
    {
        IMessageBus messageBus;
        IUpdateService updateService;
        IReportService reportService;

        /// <summary>
        /// The update service and message bus are resolved from the provider, while the report
        /// service is injected directly.
        /// </summary>
        public UpdateWindow(ICalabashServiceProvider serviceProvider, IReportService reportService)
        {
            updateService = serviceProvider.GetService<IUpdateService>();
            messageBus = serviceProvider.GetService<IMessageBus>();
            this.reportService = reportService;
            messageBus.Subscre<IgnorableMsg>(GotIgnorableMsg, 9999);
            messageBus.Subscre<DownloadProgress>(OnDownloadProgress, 9999);
        }

        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyStates == Keyboard.GetKeyStates(Key.F4) && Keyboard.Modifiers == ModifierKeys.Alt)
            {
                e.Handled = true;
            }
        }
        
        /// <summary>
        /// Starts false and turns true only when a DownloadProgress message reports exactly 100.
        /// </summary>
        private bool _isEnabled = false;
        public bool IsEnabled
        {
            get => _isEnabled;
            set { _isEnabled = value; TriggerPropertyChanged("IsEnabled"); }
        }

        private int _progress;
        public int Progress
        {
            get => _progress;
            set
            {
                _progress = value;
                TriggerPropertyChanged("Progress");
            }
        }


        /// <summary>
        /// Starts Hidden, and only GotIgnorableMsg changes it, to Visible.
        /// </summary>
        private Visibility _ignorable = Visibility.Hidden;
        public Visibility Ignorable
        {
            get => _ignorable;
            set
            {
                _ignorable = value;
                TriggerPropertyChanged("Ignorable");
            }
        }

        private void GotIgnorableMsg(IgnorableMsg d)
        {
            Ignorable = Visibility.Visible;
        }

        /// <summary>
        /// The property is set before the comparison, so the bar always shows the reported value:
        /// 99 leaves installing disabled, 100 enables it, and a later 42 disables it again.
        /// </summary>
        private void OnDownloadProgress(DownloadProgress d)
        {
            //根据progress来初始化进度条
            Progress = d.progress;
            if (Progress != 100)
            {
                IsEnabled = false;
            }
            else
            {
                IsEnabled = true;
            }
        }

        //  根据update里面的方法在升级窗口的按钮下添加点击事件
        public ICommand StartInstallation => new DelegateCommand(() =>
        {
            
            updateService.Install();

            // Exit ends the process right after Install returns, with code 0 and without the
            // normal WPF shutdown sequence.
            Environment.Exit(0);
        });
        /// <summary>
        /// Identical to Close: the update service is stopped first, and a null window parameter
        /// only skips the close.
        /// </summary>
        public ICommand Ignore => new DelegateCommand<Window>(window =>
        {
            updateService.Stop();
            if (window != null) window.Close();
        });
        public ICommand Close => new DelegateCommand<Window>(window =>
        {
            updateService.Stop();
            if (window != null) window.Close();
        });
    }
}
