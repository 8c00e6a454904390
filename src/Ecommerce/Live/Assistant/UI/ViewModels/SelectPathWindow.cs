/*
 * Lets the user choose a folder and file name for a replay download. The folder is loaded from and
 * saved to application storage under "ReplayDownload"/"FilePath", and the name defaults to a
 * timestamp. Confirm passes both to ITaobaoReplay, starts the download and closes the window.
 * Close and Confirm are static routed commands bound on the Window class, and they forward to the
 * window's DataContext.
 */
using Calabash.Common.UI;
using Calabash.UI;
using Prism.Commands;
using System;
using System.Windows;
using System.Windows.Input;
using Calabash.Common;
using Ecommerce.Live.Assistant.Business.Common;

namespace Ecommerce.Live.Assistant.UI.ViewModels
{
    [Inject(Calabash.Common.LifetimeType.InstancePerDependency, typeof(IViewModel), "vm.selectpathwindow")]
    class SelectPathWindow : ViewModel,ISelectPathWindow
    {
        ITaobaoReplay taobaoReplay;
        private readonly IApplicationStorage applicationStorage;

        string _path;
        string _fileName;

        /// <summary>
        /// Static, so one command object is shared by all instances; the instance properties Close
        /// and Confirm only expose these.
        /// </summary>
        private static readonly RoutedCommand close = new RoutedCommand();
        private static readonly RoutedCommand confirm = new RoutedCommand();
        public ICommand Close => close;
        public ICommand Confirm => confirm;

        /// <summary>
        /// The class bindings are registered once for every Window type; each window's own view
        /// model, its DataContext, handles the command.
        /// </summary>
        static SelectPathWindow()
        {
            // The handlers cast the window's DataContext to SelectPathWindow, so executing these
            // commands on a window with any other DataContext throws InvalidCastException.
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(close, (s, e) => ((SelectPathWindow)((Window)s).DataContext).CloseWindowHandler(s, e)));
            CommandManager.RegisterClassCommandBinding(typeof(Window), new CommandBinding(confirm, (s, e) => ((SelectPathWindow)((Window)s).DataContext).ConfirmHandler(s, e)));
        }

        public SelectPathWindow(ITaobaoReplay taobaoReplay,IApplicationStorage applicationStorage)
        {
            this.taobaoReplay = taobaoReplay;
            this.applicationStorage = applicationStorage;

            // The stored folder goes straight into the backing field, so FilePath starts with the
            // last folder saved by setPath, without a change notification.
            applicationStorage.GetValue("ReplayDownload", "FilePath", out _path);
            // The format gives 14 digits (four-digit year, month, day, 24-hour hour, minute,
            // second) followed by ".mp4", so names created in different seconds differ.
            FileName = DateTime.Now.ToString("yyyyMMddHHmmss")+".mp4";
        }

        public ICommand SetPath => new DelegateCommand(() =>
            setPath());

        private void setPath()
        {
            // The using declaration disposes the dialog when the method ends; a cancelled dialog
            // or an empty selection leaves both FilePath and storage unchanged.
            using var fbd = new System.Windows.Forms.FolderBrowserDialog();
            if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (!string.IsNullOrEmpty(fbd.SelectedPath))
                {
                    FilePath = fbd.SelectedPath;
                    applicationStorage.SetValue("ReplayDownload", "FilePath", FilePath);
                }
            }
        }

        private void CloseWindowHandler(object sender, ExecutedRoutedEventArgs e)
        {
            (sender as Window).Close();
        }

        private void ConfirmHandler(object sender, ExecutedRoutedEventArgs e)
        {
            // The path and name are handed over before DownloadStart, and the window closes only
            // after DownloadStart returns.
            taobaoReplay.SetSavedFilePath(FilePath);
            taobaoReplay.SetSavedFileName(FileName);
            taobaoReplay.DownloadStart();
            (sender as Window).Close();
        }

        public string FilePath { get=>_path; set { _path = value; TriggerPropertyChanged(nameof(FilePath)); } }
        public string FileName { get => _fileName; set { _fileName = value; TriggerPropertyChanged(nameof(FileName)); } }
    }
}
