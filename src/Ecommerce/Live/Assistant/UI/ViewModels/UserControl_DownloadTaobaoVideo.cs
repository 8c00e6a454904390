/*
 * Backs the Taobao replay download panel. Bus messages tell it whether the page has a downloadable
 * replay and report download progress, errors and completion. Its commands start, cancel or locate
 * downloads through ITaobaoReplay. The TaobaoReplay authority flag is kept in a private field and
 * checked only when the user asks to download; without it, a GoToCharge message is published
 * instead of opening the path picker. PageHasReplay and DownloadingInfoVisibility swap between the
 * ready and downloading states as messages arrive, and a CEF browser held from its creation
 * callback is closed on Dispose.
 */
using Calabash.Common;
using Calabash.Common.UI;
using Calabash.UI;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Business.Common.Messages;
using Ecommerce.Live.Assistant.Common.AuthorityModel;
using Ecommerce.Live.Assistant.Common.AuthorityModel.Message;
using Prism.Commands;
using System.Windows;
using System.Windows.Input;
using Xilium.CefGlue;

namespace Ecommerce.Live.Assistant.UI.ViewModels
{
    /// <summary>
    /// The Inject attribute registers this view model as IViewModel under
    /// vm.usercontrol.downloadtaobaoreplay with LifetimeType.Singleton.
    /// </summary>
    [Inject(LifetimeType.Singleton, typeof(IViewModel), "vm.usercontrol.downloadtaobaoreplay")]
    class UserControl_DownloadTaobaoVideo : ViewModel
    {
        private ITaobaoReplay taobaoReplay;
        private IMessageBus messageBus;
        private ILogger logger;

        private readonly ICalabashServiceProvider _serviceProvider;

        private readonly IAuthority authority;

        private CefBrowser browser_replay;
        private ChromiumWebClient client_replay;

        private string _downloadProgressInfo;
        private bool _pageHasReplay;
        private string _replayUrl;
        private string _pageUrl;
        private string _address;

        /// <summary>
        /// Set from AuthorityUpdate without any change notice; only downloadReplay reads it, and it
        /// stays false until such a message arrives.
        /// </summary>
        private bool _isVipValid;

        Visibility downloadingInfoVisibility = Visibility.Collapsed;

        public UserControl_DownloadTaobaoVideo(ITaobaoReplay taobaoReplay, ILoggerProvider loggerProvider, IMessageBus messageBus, ICalabashServiceProvider serviceProvider, IAuthority authority)
        {
            this.taobaoReplay = taobaoReplay;
            this.logger = loggerProvider.GetLogger("UserControl_DownloadTaobaoVideo");
            this.messageBus = messageBus;
            _serviceProvider = serviceProvider;
            this.authority = authority;

            //权限更新
            this.messageBus.Subscre<AuthorityUpdate>(OnAutUpdate, 9999);

            // A null or empty URL hides the replay download option and any other value shows it;
            // the URL text itself is not stored.
            this.messageBus.Subscre<ReplayUrl>(e =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (string.IsNullOrEmpty(e.Url))
                    {
                        PageHasReplay = false;
                    }
                    else
                    {
                        PageHasReplay = true;
                    }
                });
            }, 9999);

            //监听视频下载消息状态
            this.messageBus.Subscre<DownloadMessage>(msg => { DownloadMessageHandler(msg); }, 9999);
        }

        private void DownloadMessageHandler(DownloadMessage msg)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Progress swaps the ready state for the downloading state, and Complete swaps
                // back and clears the text. Error is only logged and leaves both states as they
                // were, so Progress followed by Error keeps the progress line and the downloading
                // section visible.
                if (msg.Type == DownloadMessageType.Progress)
                {
                    PageHasReplay = false;
                    DownloadingInfoVisibility = Visibility.Visible;

                    // A Progress message without ProgressInfo still switches to the downloading
                    // state but keeps the last progress text.
                    if (msg.ProgressInfo != null)
                    {
                        updateProgressInfo(msg.ProgressInfo);
                    }
                }
                else if (msg.Type == DownloadMessageType.Error)
                {
                    logger.Error(msg.ErrorInfo);
                }
                else if (msg.Type == DownloadMessageType.Complete)
                {
                    PageHasReplay = true;
                    DownloadingInfoVisibility = Visibility.Collapsed;
                    DownloadProgressInfo = string.Empty;
                }
            });
        }

        public string DownloadProgressInfo
        {
            get
            {
                return _downloadProgressInfo;
            }
            private set
            {
                _downloadProgressInfo = value;
                TriggerPropertyChanged("DownloadProgressInfo");
            }
        }

        private void updateProgressInfo(ProgressInfo info)
        {
            // Writes the field and raises the notice itself. For example, Speed 120 and Size 300
            // give 下载速度：120 Kbps  已下载：300 Kb.
            _downloadProgressInfo = "下载速度：" + info.Speed + " Kbps  已下载：" + info.Size + " Kb";
            TriggerPropertyChanged("DownloadProgressInfo");
        }
        public bool PageHasReplay
        {
            get
            {
                return _pageHasReplay;
            }
            private set
            {
                _pageHasReplay = value;
                TriggerPropertyChanged("PageHasReplay");
            }
        }

        public string ReplayUrl
        {
            get
            {
                return _replayUrl;
            }
            private set
            {
                _replayUrl = value;
                TriggerPropertyChanged("ReplayUrl");
            }
        }

        public string PageUrl
        {
            get
            {
                return _pageUrl;
            }
            set
            {
                _pageUrl = value;
                TriggerPropertyChanged("PageUrl");
            }
        }

        public string Address
        {
            get
            {
                return _address;
            }
            set
            {
                _address = value;
                TriggerPropertyChanged("Address");
            }
        }

        public ICommand BrowserGo
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    goToTheUrl();
                });
            }
        }

        private void goToTheUrl()
        {
            // Navigating is only a copy of the typed PageUrl into Address, whose setter raises its
            // own change notice.
            Address = PageUrl;
        }

        public ICommand Download
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    downloadReplay();
                });
            }
        }

        /// <summary>
        /// 权限更新
        /// </summary>
        /// <param name="a"></param>
        private void OnAutUpdate(AuthorityUpdate a)
        {
            if (a.Key == AuthorityKeys.TaobaoReplay)
            {
                _isVipValid = a.Value;
            }
        }
        public ICommand OpenFilePath
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    openFilePath();
                });
            }
        }
        private void openFilePath()
        {
            taobaoReplay.OpenSavedFilePath();
        }

        public ICommand Cancel
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    cancelDownload();
                });
            }
        }
        private void downloadReplay()
        {
            // Without the TaobaoReplay authority the user is sent to the charge flow and no window
            // opens.
            if (!_isVipValid)
            {
                messageBus.Publish<GoToCharge>(new GoToCharge(), false);
                return;
            }

            // The path picker is a modal window built from the Main module with key
            // vm.selectpathwindow and owned by the main window. ShowDialog blocks until it closes,
            // and this method starts no download itself.
            Window window = UIHelper.CreateWindow(_serviceProvider.GetService<ICalabashModule>("Main"), "SelectPathWindow.xaml", "vm.selectpathwindow", null);
            window.Owner = Application.Current.MainWindow;
            window.ShowDialog();
        }

        private void cancelDownload()
        {
            // After asking ITaobaoReplay to cancel, the panel returns to the ready state at once,
            // without waiting for a Complete message.
            taobaoReplay.DownloadCancel();
            DownloadProgressInfo = string.Empty;
            DownloadingInfoVisibility = Visibility.Collapsed;
            PageHasReplay = true;
        }

        public Visibility DownloadingInfoVisibility
        {
            get
            {
                return downloadingInfoVisibility;
            }
            internal set
            {
                downloadingInfoVisibility = value;
                TriggerPropertyChanged("DownloadingInfoVisibility");
            }
        }

        private void OnWebClientCreated_ReplayDownload(object sender, ChromiumWebClient client)
        {
            // The request handler comes from the replay live manager and is passed on through an
            // as cast, which yields null if it is not a CefRequestHandler.
            IRequestHandler requestHandler = this.taobaoReplay.GetLiveManager().GetWebHandler();
            this.client_replay = client;
            this.client_replay.SetCefRequestHandler(requestHandler as CefRequestHandler);
        }

        private void OnWebBrowserCreated_ReplayDownload(object sender, CefBrowser browser)
        {
            this.browser_replay = browser;
        }

        protected override void Dispose()
        {
            // With no browser created, only base disposal runs. Otherwise the host is fetched
            // first so it can close the browser with force set to true, and then the browser and
            // its host are disposed in that order.
            base.Dispose();

            if (this.browser_replay != null)
            {
                CefBrowserHost host = this.browser_replay.GetHost();
                host.CloseBrowser(true);
                this.browser_replay.Dispose();
                host.Dispose();
            }
        }
    }
}
