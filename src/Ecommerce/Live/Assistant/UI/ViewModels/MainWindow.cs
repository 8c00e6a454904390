/*
 * Builds the main window's view model. The constructor calls UpdateInfo on InfoConfig, sets the
 * contact and version text, and fills seven content slots. Each slot gets a XAML element from the
 * module, paired with a view model the factory creates from a string key. Two message bus
 * subscriptions follow: a login-success notice that swaps the browser for the main tabs on the UI
 * thread, and TipDialog, which opens a modal tip window. The CEF browser and client arrive through
 * creation callbacks, Dispose closes the browser, and the lower-left commands open addresses taken
 * from InfoConfig or a fixed one.
 */
using Ecommerce.Live.Assistant.Common;
using Calabash.Common;
using Calabash.Common.UI;
using Calabash.UI;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Business.Common.Messages;
using Prism.Commands;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

using System.Windows.Documents;
using System.Windows.Input;

namespace Ecommerce.Live.Assistant.UI.ViewModels
{
    /// <summary>
    /// Registered as an IViewModel under the key "vm.mainwindow", which is the key the factory uses
    /// to resolve it.
    /// </summary>
    [Inject(LifetimeType.InstancePerDependency, typeof(IViewModel), "vm.mainwindow")]
    class MainWindow : ViewModel, IMainWindow
    {
        /// <summary>
        /// Set only by OnWebBrowserCreated and null until then, which is why Dispose checks it
        /// before closing.
        /// </summary>
        Xilium.CefGlue.CefBrowser browser;
        /// <summary>
        /// Captured in OnWebClientCreated, where it receives the login service's request and load
        /// handlers.
        /// </summary>
        ChromiumWebClient client;

        private string url;
        public string Url
        {
            get { return url; }
            internal set { url = value; TriggerPropertyChanged(nameof(Url)); }
        }

        private string _version;
        public string Version
        {
            get { return _version; }
            internal set { _version = value; TriggerPropertyChanged(nameof(Version)); }
        }

        /// <summary>
        /// No initializer, so this starts at Visibility's default value, Visible, while the main
        /// tabs start Hidden; the login-success message flips both.
        /// </summary>
        private Visibility browserVisibility;
        public Visibility BrowserVisibility
        {
            get { return browserVisibility; }
            internal set { browserVisibility = value; TriggerPropertyChanged(nameof(BrowserVisibility)); }
        }

        private Visibility mainTabVisibility = Visibility.Hidden;
        public Visibility MainTabVisibility
        {
            get { return mainTabVisibility; }
            internal set { mainTabVisibility = value; TriggerPropertyChanged(nameof(MainTabVisibility)); }
        }

        private string qq;

        /// <summary>
        /// Empty Grid placeholders give the bindings an element before FillTabItems runs; the
        /// setters raise no change notification, so FillTabItems raises one itself after each
        /// assignment.
        /// </summary>
        public FrameworkElement Content0 { get; set; } = new Grid();
        public FrameworkElement Content1 { get; set; } = new Grid();
        public FrameworkElement Content2 { get; set; } = new Grid();
        public FrameworkElement Content3 { get; set; } = new Grid();
        public FrameworkElement Content4 { get; set; } = new Grid();
        public FrameworkElement Content5 { get; set; } = new Grid();
        public FrameworkElement Content6 { get; set; } = new Grid();

        public string QQ { get => qq; internal set { qq = value; TriggerPropertyChanged(nameof(QQ)); } }

        readonly ILoginService loginService;
        readonly IMessageBus messageBus;
        readonly ICalabashModule calabashModule;
        readonly IViewModelFactory viewModelFactory;
        readonly ICalabashServiceProvider _serviceProvider;
        readonly IUpdateService updateService;
        private readonly InfoConfig _infoConfig;

        public MainWindow(ILoginService loginService, IMessageBus messageBus, ICalabashModule calabashModule, IViewModelFactory viewModelFactory, ICalabashServiceProvider serviceProvider, InfoConfig infoConfig)
        {
            this.loginService = loginService;
            this.messageBus = messageBus;
            this.calabashModule = calabashModule;
            this.viewModelFactory = viewModelFactory;
            _serviceProvider = serviceProvider;
            _infoConfig = infoConfig;

            // Called before _infoConfig.QQ is read on the next step; the commands below read
            // HelpUrl, AboutUsUrl and QQLink only when they execute.
            _infoConfig.UpdateInfo();

            QQ = "点击加入电商直播QQ沟通群：" + _infoConfig.QQ;

            // Assigns the backing field, so no PropertyChanged is raised; the value is null when
            // the version lookup throws.
            _version = getCurrentVersionString();
            FillTabItems();

            var welcome = Application.Current.FindResource("Url").ToString();
            // Dispatcher.Invoke runs the visibility swap synchronously on the UI thread, so the
            // bound properties change on the thread that owns the view.
            messageBus.Subscre<UserLoginSuccessBeforeSetCookies>(e =>
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    BrowserVisibility = Visibility.Hidden;
                    MainTabVisibility = Visibility.Visible;
                }));
            }, 9999);

            messageBus.Subscre<TipDialog>(CreateTipDialogWindow, 9999);
        }

        /// <summary>
        /// Reads the major, minor and build parts of the running process's main module file
        /// version. Any version at or below 2.0.1 is mapped to 2.2.4: 1.9.9 becomes "V2.2.4", while
        /// 2.3.0 gives "V2.3.0" because a three-part Version prints three parts. Any exception
        /// returns null.
        /// </summary>
        private string getCurrentVersionString()
        {
            try
            {
                var maj = Process.GetCurrentProcess().MainModule.FileVersionInfo.FileMajorPart;
                var min = Process.GetCurrentProcess().MainModule.FileVersionInfo.FileMinorPart;
                var bui = Process.GetCurrentProcess().MainModule.FileVersionInfo.FileBuildPart;
                var currentVersion = new Version(maj, min, bui);

                if (currentVersion <= new Version(2, 0, 1))
                {
                    // 查询版本号时，为 2.0.1 build 0 时，需要显示为 2.2.4 的版本号
                    currentVersion = new Version(2, 2, 4);
                }
                return "V" + currentVersion.ToString();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The base is disposed first; then, if a browser was captured, its host is force-closed
        /// (CloseBrowser(true)) and both browser and host are disposed.
        /// </summary>
        protected override void Dispose()
        {
            base.Dispose();
            if (browser != null)
            {
                var host = browser.GetHost();
                host.CloseBrowser(true);
                browser.Dispose();
                host.Dispose();
            }
        }

        /// <summary>
        /// The as casts give null when the login service's objects are not CefGlue request or load
        /// handler types, and that null is what reaches the client.
        /// </summary>
        private void OnWebClientCreated(object sender, ChromiumWebClient client)
        {
            var requestHandler = loginService.GetWebHandler();
            var loadHandler = loginService.GetLoadHandler();

            this.client = client;
            this.client.SetCefRequestHandler(requestHandler as Xilium.CefGlue.CefRequestHandler);
            this.client.SetCefLoadHandler(loadHandler as Xilium.CefGlue.CefLoadHandler);
        }

        private void OnWebBrowserCreated(object sender, Xilium.CefGlue.CefBrowser browser)
        {
            this.browser = browser;
        }

        /// <summary>
        /// 如果hl是可用的，需要跳出来
        /// </summary>
        private void OnHyperlinkMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // The sender must be a Hyperlink with a NavigateUri, otherwise the cast or property
            // access throws; the absolute URI is started through the shell.
            System.Diagnostics.Process.Start(new ProcessStartInfo((sender as Hyperlink).NavigateUri.AbsoluteUri));
        }

        /// <summary>
        /// Each slot repeats the same steps: create the element, create its view model by key, set
        /// the DataContext, store it and raise the change. Slot 4 also sets a Url on its view model
        /// first.
        /// </summary>
        private void FillTabItems()
        {
            var p0 = calabashModule.CreateUIElement("TaobaoStreamCode.xaml");
            var vm = viewModelFactory.Create("vm.usercontrol.taobaoStreamCode");
            p0.DataContext = vm;
            Content0 = p0;
            TriggerPropertyChanged(nameof(Content0));

            var p1 = calabashModule.CreateUIElement("DouyinStreamCode.xaml");
            var vm1 = viewModelFactory.Create("vm.usercontrol.douyinStreamCode");
            p1.DataContext = vm1;
            Content1 = p1;
            TriggerPropertyChanged(nameof(Content1));

            var p2 = calabashModule.CreateUIElement("DownloadVideoPage.xaml");
            var vm2 = viewModelFactory.Create("vm.usercontrol.downloadtaobaoreplay");
            p2.DataContext = vm2;
            Content2 = p2;
            TriggerPropertyChanged(nameof(Content2));

            var p3 = calabashModule.CreateUIElement("OBSMultipushPage.xaml");
            var vm3 = viewModelFactory.Create("vm.usercontrol.openobs");
            p3.DataContext = vm3;
            Content3 = p3;
            TriggerPropertyChanged(nameof(Content3));

            var p4 = calabashModule.CreateUIElement("KuaishouStreamCode.xaml");
            // The cast requires the factory to return a UserControl_KuaishouStreamCode for this
            // key, otherwise it throws; the Url is set before the DataContext, so the view binds
            // to the final value.
            var vm4 = viewModelFactory.Create("vm.usercontrol.kuaishouStreamCode");
            (vm4 as UserControl_KuaishouStreamCode).Url = "http://assistant-help.example/kuaishou/Account";
            p4.DataContext = vm4;
            Content4 = p4;
            TriggerPropertyChanged(nameof(Content4));

            var p5 = calabashModule.CreateUIElement("TBMultiopenPage.xaml");
            var vm5 = viewModelFactory.Create("vm.usercontrol.opentb");
            p5.DataContext = vm5;
            Content5 = p5;
            TriggerPropertyChanged(nameof(Content5));

            var p6 = calabashModule.CreateUIElement("TBDanmuManager.xaml");
            var vm6 = viewModelFactory.Create("vm.usercontrol.tbdanmumanager");
            p6.DataContext = vm6;
            Content6 = p6;
            TriggerPropertyChanged(nameof(Content6));
        }

        /// <summary>
        /// 生成提示窗体
        /// </summary>
        /// <param name="e"></param>
        private void CreateTipDialogWindow(TipDialog e)
        {
            // 必须要推送到UI线程上执行
            Application.Current.Dispatcher.Invoke(new Action(delegate
            {
                // The window is built from the "Main" module's TipDialogWindow.xaml and
                // "vm.tipDialogWindow". The callback copies the message content into Text and maps
                // needReopen true to Visible and false to Collapsed.
                var win = UIHelper.CreateWindow(_serviceProvider.GetService<ICalabashModule>("Main"), "TipDialogWindow.xaml", "vm.tipDialogWindow",
                    action: new Action<Window, IViewModel>((window, vm) =>
                    {
                        (vm as ITipDialogWindow).Text = e.content;
                        (vm as ITipDialogWindow).NeedReopen = e.needReopen ? Visibility.Visible : Visibility.Collapsed;
                    }));
                // Owning the dialog by the application's main window keeps it above that window in
                // WPF.
                win.Owner = Application.Current.MainWindow;

                // ShowDialog blocks until the dialog closes, and because it runs inside
                // Dispatcher.Invoke, the thread that published TipDialog also waits until then.
                win.ShowDialog();
            }));
        }

        #region 左下角命令    

        /// <summary>
        /// Each read of this property builds a new DelegateCommand that launches a fixed promotion
        /// address through explorer.
        /// </summary>
        public ICommand BePusher

        {
            get
            {
                return new DelegateCommand(() =>
                {
                    System.Diagnostics.Process.Start("explorer", "http://www.promotion.example/web/promotion?ruanjian");
                });
            }
        }

        public ICommand HelpClick
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // HelpUrl is read when the command executes, not when it is created, so it
                    // reflects InfoConfig at click time.
                    System.Diagnostics.Process.Start("explorer", _infoConfig.HelpUrl);
                });
            }
        }

        public ICommand AboutUsClick
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    System.Diagnostics.Process.Start("explorer", _infoConfig.AboutUsUrl);
                });
            }
        }

        public ICommand QQGroupClick
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    try
                    {
                        // Unlike the other commands, this opens the link through
                        // OpenWithDefaultBrowser, and any exception is swallowed, so a failure
                        // leaves the click with no visible effect.
                        OpenWithDefaultBrowser.Open(_infoConfig.QQLink);
                    }
                    catch
                    {
                    }
                });
            }
        }
        #endregion
    }
}
