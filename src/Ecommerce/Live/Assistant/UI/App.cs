/*
 * Hosts the WPF application. The constructor resolves its services from the container and hooks a
 * domain-wide log for unhandled exceptions. The Startup event then merges every provider's
 * resource dictionaries, subscribes handlers on the message bus, publishes AppStarting and asks
 * the component manager to initialize. Components answer over the bus: an initialization error
 * shows a message box and shuts the app down, while completion opens the main window and starts
 * the update and notify services. Later bus messages open the update, notify and charge windows,
 * each built from the "Main" module, and on exit the run time is reported before components shut
 * down.
 */
using Calabash.Application;
using Calabash.Common;
using Calabash.Common.UI;
using Calabash.UI;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Common;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Ecommerce.Live.Assistant.Business.Common.Messages;


namespace Ecommerce.Live.Assistant.UI
{
    /// <summary>
    /// Registered as a singleton, so every resolution shares this one set of services and the
    /// update flag below.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    class App : Application, ICalabashApplication
    {
        private readonly ICalabashServiceProvider _serviceProvider;

        private readonly IComponentManger componetManger;
        private readonly IMessageBus messageBus;
        private readonly ILogger logger;
        private readonly INotifyService notifyService;
        private readonly IUpdateService updateService;
        private readonly IReportService reportService;

        private DateTime startTime;
        /// <summary>
        /// Only OnIgnorable writes this flag, and nothing in this class clears it. It decides
        /// whether the update window shows its ignore option.
        /// </summary>
        private bool updateIgnorable;

        ICalabashServiceProvider ICalabashApplication.ServiceProvider => _serviceProvider;

        public App(ICalabashServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;

            componetManger = serviceProvider.GetService<IComponentManger>();
            messageBus = serviceProvider.GetService<IMessageBus>();
            logger = serviceProvider.GetService<ILoggerProvider>().GetLogger("app");
            notifyService = serviceProvider.GetService<INotifyService>();
            updateService = serviceProvider.GetService<IUpdateService>();
            reportService = serviceProvider.GetService<IReportService>();

            // Logs exceptions from any thread of the domain. The handler only writes to the log
            // and cannot keep the process alive.
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            base.Startup += AppStartup;
        }

        private void AppStartup(object sender, StartupEventArgs e)
        {
            // Resources are merged before any window is created, so the windows opened by later
            // handlers can use the providers' styles and views.
            AddResourceDictionary();

            

            // Handlers are subscribed before AppStarting is published and Initialize runs, so an
            // error or completion raised during initialization already has a listener.
            messageBus.Subscre<ComponetInitializeError>(OnComponetInitializeError, 9999);
            messageBus.Subscre<ComponetInitializeCompleted>(OnComponetInitializeCompleted, 1);
            messageBus.Subscre<NotifyMessage>(NotifyMessageHandler, 9999);
            messageBus.Subscre<GoToCharge>(GoToChargeHandler, 9999);
            messageBus.Subscre<NeedUpdate>(OnNeedUpdate, 9999);
            messageBus.Subscre<IgnorableMsg>(OnIgnorable, 9999);

            messageBus.Publish(new AppStarting());

            componetManger.Initialize();

            // Run time is counted from here, after Initialize returns, and closed in OnExit.
            startTime = System.DateTime.Now;
        }

        void StartDaemon()
        {
            // 启动Daemon
            Process.Start(new ProcessStartInfo
            {
                ArgumentList =
                {
                    "--debug=true",
                    "--app-mutex-name=calabash.daemon.service.eca.host",
                    "--exit-eventName=calabash.daemon.service.eca.exit",
                    "--share-memory=Calabash.Business.Daemon",
                },
                FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "daemon.exe")
            });

            // 等待Daemon启动完成
            AutoResetEvent ready = new AutoResetEvent(false);
            Task.Run(() =>
            {
                do { } while (!DaemonIsRunning);
                ready.Set();
            });
            ready.WaitOne();
        }

        bool DaemonIsRunning
        {
            get
            {
                bool firstIsApp;
                Mutex apiMutex = new Mutex(true, "calabash.daemon.service.eca.host", out firstIsApp);
                if (firstIsApp)
                    apiMutex.ReleaseMutex();
                apiMutex.Dispose();
                apiMutex.Close();
                return !firstIsApp;
            }
        }

        private void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only Exception instances are logged; any other thrown object is ignored.
            if (e.ExceptionObject != null && e.ExceptionObject is Exception)
            {
                var exception = e.ExceptionObject as Exception;
                logger.Error(exception.Message);
                logger.Error(exception.StackTrace);
            }
        }

        private void OnComponetInitializeCompleted(ComponetInitializeCompleted obj)
        {
            string url = "http://assistant.example/api/account";

            // Every window is built from the module registered under "Main", using a view file and
            // a view-model key. The lambda receives the new view model so its properties can be
            // set before the window is shown.
            var main_module = _serviceProvider.GetService<ICalabashModule>("Main");

            // The dispatcher runs window creation on the UI thread, whatever thread delivered the
            // message; Invoke returns only after Show has run.
            Dispatcher.Invoke(() =>
            {
                UIHelper
                .CreateWindow(main_module, "main.xaml", "vm.mainwindow", (p, vm) => { (vm as Ecommerce.Live.Assistant.UI.ViewModels.MainWindow).Url = url; }).Show();
            });

            updateService.Start();
            notifyService.Start();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // This is the elapsed time since the end of AppStartup. For example, an exit ninety
            // minutes after startup reports 01:30:00; endTime is taken from a separate Now
            // reading.
            var timeLength = System.DateTime.Now - startTime;
            var data = new Calabash.Common.NetworkDTO.AppUsedData
            {
                timeLength = timeLength,
                endTime = System.DateTime.Now
            };
            // The usage report is sent before the components shut down.
            reportService.SendAppUsedInfo(data);
            componetManger.ShutDown();
        }

        private void OnNeedUpdate(NeedUpdate needUpdate)
        {
            var main_module = _serviceProvider.GetService<ICalabashModule>("Main");

            Dispatcher.Invoke(() =>
            {
                // ShowDialog blocks inside the dispatcher call until the update window closes, so
                // Dispatcher.Invoke and the bus handler wait as well. The ignore control is
                // Visible only if an IgnorableMsg arrived earlier; otherwise it is Collapsed.
                UIHelper
                .CreateWindow(main_module, "UpdateWindow.xaml", "vm.updateWindow", (p, vm) =>
                {
                    (vm as Ecommerce.Live.Assistant.UI.ViewModels.UpdateWindow).Ignorable = updateIgnorable ? Visibility.Visible : Visibility.Collapsed;
                })
                    .ShowDialog();
            }
            );
        }

        private void OnIgnorable(IgnorableMsg msg)
        {
            updateIgnorable = true;
        }

        private void AddResourceDictionary()
        {
            // Clearing first means a repeated call replaces the merged dictionaries instead of
            // adding duplicates.
            Current.Resources.MergedDictionaries.Clear();

            // ToList takes a snapshot of every provider's dictionaries before the collection
            // changes. They are added in provider order, so under WPF merge rules a later
            // dictionary wins on a duplicate key.
            foreach (var g_res in _serviceProvider.GetServices<IResourceDictionaryProvider>().SelectMany(p => p.Resources).ToList())
            {
                Current.Resources.MergedDictionaries.Add(g_res);
            }
        }

        private void OnComponetInitializeError(ComponetInitializeError msg)
        {
            Dispatcher.Invoke(() =>
            {
                MessageBox.Show("组件初始化失败!\n" +
                    "组件名称:" + msg.ComponentName + "\n" +
                    "错误信息：" + msg.Error.Message, "鸥鹭无线真人眼镜", MessageBoxButton.OK, MessageBoxImage.Error);
                // Shutdown runs only after the user closes the box, because MessageBox.Show
                // blocks.
                this.Shutdown();
            });
        }

        private void NotifyMessageHandler(NotifyMessage msg)
        {
            var url = msg.Url;

            var main_module = _serviceProvider.GetService<ICalabashModule>("Main");
            Dispatcher.Invoke(() =>
            {
                var win = UIHelper
                .CreateWindow(main_module, "NotifyWindow.xaml", "vm.notifywindow", (p, vm) => { (vm as Ecommerce.Live.Assistant.UI.ViewModels.NotifyWindow).Url = url; });
                // The notice has no owner, so Topmost is what keeps it above other windows.
                win.Topmost = true;
                win.Show();
            });
        }

        private void GoToChargeHandler(GoToCharge g)
        {
            Current.Dispatcher.Invoke(() =>
            {
                var chargeWindow = UIHelper.CreateWindow(_serviceProvider.GetService<ICalabashModule>("Main"), "ChargeWindow.xaml", "vm.chargewindow", null);
                // Because the main window owns it, the charge window stays in front of it and
                // closes when it closes.
                chargeWindow.Owner = Current.MainWindow;
                chargeWindow.Show();
            });
        }

        /// <summary>
        /// The explicit interface members forward to WPF Application, so callers holding
        /// ICalabashApplication can start and stop the message loop.
        /// </summary>
        int ICalabashApplication.Run()
        {
            return base.Run();
        }

        void ICalabashApplication.Shutdown(int exitCode)
        {
            base.Shutdown(exitCode);
        }
    }

    /// <summary>
    /// A singleton IResourceDictionaryProvider. AddResourceDictionary gathers it with the other
    /// providers; it passes this assembly and the "resource" and "styles" arguments to its base.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    class GlobalManifestResourceDictionariesProvider : ManifestResourceDictionariesProvider, IResourceDictionaryProvider
    {
        public GlobalManifestResourceDictionariesProvider()
            : base(new[] { typeof(GlobalManifestResourceDictionariesProvider).Assembly }, "resource", "styles")
        {
        }
    }
}
