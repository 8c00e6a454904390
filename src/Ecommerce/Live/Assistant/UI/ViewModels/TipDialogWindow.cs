/*
 * View model for the tip dialog. Its creator fills in Text and NeedReopen, Close closes the window
 * passed as the command parameter, and ReOpen shuts the application down and then starts the entry
 * assembly's executable.
 */
using Calabash.UI;
using Prism.Commands;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Reflection;

namespace Ecommerce.Live.Assistant.UI.ViewModels
{
    [Calabash.Common.Inject(Calabash.Common.LifetimeType.InstancePerDependency, typeof(Calabash.Common.UI.IViewModel), "vm.tipDialogWindow")]
    class TipDialogWindow : ViewModel, ITipDialogWindow
    {
        private string _text;
        private Visibility _needReopen;

        public string Text
        {
            get => _text;
            set
            {
                _text = value;
                TriggerPropertyChanged("Text");
            }
        }

        public Visibility NeedReopen
        {
            get => _needReopen;
            set
            {
                _needReopen = value;
                TriggerPropertyChanged("NeedReopen");
            }
        }

        public ICommand Close
        {
            get
            {
                // The command parameter is the window itself; a null parameter does nothing.
                return new DelegateCommand<Window>(window =>
                {
                    if(window != null)
                    {
                        window.Close();
                    }
                });
            }
        }

        public ICommand ReOpen
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // Invoke runs Shutdown on the UI thread before the next line starts the new
                    // process.
                    Application.Current.Dispatcher.Invoke(new ThreadStart(() => {
                        Application.Current.Shutdown();
                    }));

                    // Replacing ".dll" with ".exe" turns an entry path like "App.dll" into
                    // "App.exe"; a path already ending in ".exe" is unchanged.
                    System.Diagnostics.Process.Start(Assembly.GetEntryAssembly().Location.Replace(".dll", ".exe"));
                });
            }
        }
    }
}
