/*
 * Drives a stream-code panel from message-bus events and turns button clicks into bus messages or
 * local actions. The constructor subscribes four handlers. Each handler sets bound properties
 * through the application dispatcher. The `_isVipValid` flag gates what is shown:
 * executable-status messages pick at most one of four panels, and stream-code messages fill the
 * live code and URL, but only while VIP is valid. The latest stream code is kept in
 * `tempStreamCode`, so a later VIP grant can show it without waiting for a new message. Commands
 * publish open/download/reopen and charge requests, copy the code or URL to the clipboard with a
 * tip dialog, or start a bundled executable with elevation.
 */
using Calabash.Common;
using Calabash.Common.UI;
using Calabash.UI;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Business.Common.Messages;
using Ecommerce.Live.Assistant.Business.Common.Messages.TaobaoStreamCode;
using Ecommerce.Live.Assistant.Common.AuthorityModel;
using Ecommerce.Live.Assistant.Common.AuthorityModel.Message;
using Prism.Commands;
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Ecommerce.Live.Assistant.UI.ViewModels
{
    /// <summary>
    /// Registered with Singleton lifetime under the key shown. Its subscriptions are made once, in
    /// the constructor of that instance.
    /// </summary>
    [Inject(LifetimeType.Singleton, typeof(IViewModel), "vm.usercontrol.taobaoStreamCode")]
    class UserControl_TbStreamCode : ViewModel
    {
        private ImageSource _faceUrl;
        private string _nickName;
        private string _expireTime;
        private string _remainDays;
        private bool _isVipValid;
        /// <summary>
        /// The four status panels all start hidden. OnTaobaoExeStatus hides all of them and then
        /// shows at most one.
        /// </summary>
        private Visibility _downloadPannel = Visibility.Hidden;
        private Visibility _openPannel = Visibility.Hidden;
        private Visibility _reopenPannel = Visibility.Hidden;
        private Visibility _successPannel = Visibility.Hidden;
        /// <summary>
        /// Shows the result area only for a successful stream code received or replayed while VIP
        /// is valid.
        /// </summary>
        private Visibility _finalVisible = Visibility.Hidden;
        private string _liveCode;
        private string _liveUrl;
        /// <summary>
        /// Holds the last StreamCode received, whatever the VIP state, so UpdateFinalResult can
        /// show it once VIP becomes valid. It starts as a fresh instance, so UpdateFinalResult can
        /// read it before any message arrives.
        /// </summary>
        StreamCode tempStreamCode = new StreamCode();

        IMessageBus messageBus;
        IVipService vipService;
        IAuthority authority;
        IReportService reportService;
        IImageConvertService imageConvertService;
        /// <summary>
        /// The services are stored before TbStreamCodeInit runs, because the handlers it subscribes
        /// use them.
        /// </summary>
        public UserControl_TbStreamCode(IMessageBus messageBus, IVipService vipService, IAuthority authority,IReportService reportService, IImageConvertService imageConvertService)
        {
            this.messageBus = messageBus;
            this.vipService = vipService;
            this.authority = authority;
            this.reportService = reportService;
            this.imageConvertService = imageConvertService;
            TbStreamCodeInit();
        }

        /// <summary>
        /// VipUpdate messages go to OnLogin, which refreshes the nickname, expiry text, remaining
        /// days and avatar. AuthorityUpdate messages go to OnAutUpdate, which changes the VIP flag.
        /// </summary>
        private void TbStreamCodeInit()
        {
            this.messageBus.Subscre<TaobaoExeStatus>(OnTaobaoExeStatus, 9999);
            this.messageBus.Subscre<StreamCode>(OnStreamCode, 9999);
            this.messageBus.Subscre<AuthorityUpdate>(OnAutUpdate, 9999);
            this.messageBus.Subscre<VipUpdate>(OnLogin, 9999);
        }

        /// <summary>
        /// The handler returns without work when there is no current application. Otherwise all
        /// property changes run inside a dispatcher call, because these properties are bound to the
        /// view.
        /// </summary>
        private void OnTaobaoExeStatus(TaobaoExeStatus t)
        {
            if (App.Current == null)
                return;
            App.Current.Dispatcher.Invoke(() =>
            {
                // Hiding every panel first keeps at most one visible. For example, going from
                // needOpen to isOpened hides OpenPannel before showing SuccessPannel.
                DownloadPannel = Visibility.Hidden;
                OpenPannel = Visibility.Hidden;
                ReopenPannel = Visibility.Hidden;
                SuccessPannel = Visibility.Hidden;
                // Without a valid VIP, a status message only hides the panels. A status not named
                // in the switch also leaves all four hidden.
                if (!_isVipValid)
                    return;
                switch (t.exeStatus)
                {
                    case ExeStatus.needInstall:
                        DownloadPannel = Visibility.Visible;
                        break;
                    case ExeStatus.needOpen:
                        OpenPannel = Visibility.Visible;
                        break;
                    case ExeStatus.isOpened:
                        SuccessPannel = Visibility.Visible;
                        break;
                    case ExeStatus.needReopen:
                        ReopenPannel = Visibility.Visible;
                        break;
                }
            });

        }

        /// <summary>
        /// The message is cached before the VIP check, so a grant that arrives later can still
        /// replay it. A failed result (IsSuccess false) hides the result area but still updates the
        /// displayed code and URL.
        /// </summary>
        private void OnStreamCode(StreamCode s)
        {
            tempStreamCode = s;
            App.Current.Dispatcher.Invoke(() =>
            {
                if (_isVipValid)
                {
                    FinalVisible = s.IsSuccess ? Visibility.Visible : Visibility.Hidden;
                    LiveCode = s.LiveCode;
                    LiveUrl = s.LiveUrl;
                }
            });

        }

        /// <summary>
        /// Only the VIP key is acted on, and other authority keys are ignored. IsVipValid is set
        /// before UpdateFinalResult, so the replay sees the new value.
        /// </summary>
        private void OnAutUpdate(AuthorityUpdate a)
        {
            if (a.Key == ServiceKeys.VIP)
            {
                IsVipValid = a.Value;
                UpdateFinalResult();
            }
        }

        /// <summary>
        /// Replays the cached stream code once VIP is valid. When VIP has turned invalid, the
        /// displayed code, URL and result area are left exactly as they were.
        /// </summary>
        private void UpdateFinalResult()
        {
            App.Current.Dispatcher.Invoke((() =>
            {
                if (_isVipValid)
                {
                    // An empty or null LiveUrl is taken as no result yet, which covers the initial
                    // empty cache, so nothing is shown.
                    if (!string.IsNullOrEmpty(tempStreamCode.LiveUrl))
                    {
                        FinalVisible = tempStreamCode.IsSuccess ? Visibility.Visible : Visibility.Hidden;
                        LiveCode = tempStreamCode.LiveCode;
                        LiveUrl = tempStreamCode.LiveUrl;
                    }
                }
            }));
        }

        /// <summary>
        /// User info is refreshed inside the dispatcher call because UserInfoPageUpdate sets bound
        /// properties directly.
        /// </summary>
        private void OnLogin(VipUpdate e)
        {
            App.Current.Dispatcher.Invoke(() =>
            {
                UserInfoPageUpdate();
            });
        }

        /// <summary>
        /// The expiry text is the expiry value followed by a fixed suffix. The remaining-days text
        /// wraps the number in a prefix and suffix; for example, RemainDays 30 gives the prefix,
        /// "30", then the suffix.
        /// </summary>
        private void UserInfoPageUpdate()
        {
            var userInfo = this.vipService.GetUserInfo();
            NickName = userInfo.NickName;
            var vipInfo = this.vipService.GetVipInfo("taobao");
            ExpireTime = vipInfo.ExpireTime.ToString() + "过期";
            RemainDays = @"剩余" + vipInfo.RemainDays.ToString() + "天";
            // An empty FaceUrl keeps the previous avatar. An exception while loading the image is
            // swallowed, which also leaves the previous avatar in place.
            try
            {
                if (!string.IsNullOrEmpty(userInfo.FaceUrl))
                {
                    FaceUrl = imageConvertService.GetImageSourceFromUri(userInfo.FaceUrl);
                }

            }
            catch (Exception)
            {
            }
        }

        public ImageSource FaceUrl
        {
            get => _faceUrl;
            set
            {
                _faceUrl = value;
                TriggerPropertyChanged("FaceUrl");
            }
        }

        public string NickName
        {
            get => _nickName;
            set
            {
                _nickName = value;
                TriggerPropertyChanged("NickName");
            }
        }

        public string ExpireTime
        {
            get => _expireTime;
            set
            {
                _expireTime = value;
                TriggerPropertyChanged("ExpireTime");
            }
        }

        public string RemainDays
        {
            get => _remainDays;
            set
            {
                _remainDays = value;
                TriggerPropertyChanged("RemainDays");
            }
        }

        /// <summary>
        /// The setter also raises change notifications for IsVipInfoShow and IsUpdateVipShow. Those
        /// properties are derived from this flag and have no setters, so their bindings would not
        /// refresh otherwise.
        /// </summary>
        public bool IsVipValid
        {
            get => _isVipValid;
            set
            {
                _isVipValid = value;
                TriggerPropertyChanged("IsVipValid");
                TriggerPropertyChanged("IsVipInfoShow");
                TriggerPropertyChanged("IsUpdateVipShow");
            }
        }
        /// <summary>
        /// IsVipInfoShow and IsUpdateVipShow are complements: for either flag value, exactly one of
        /// them is Visible.
        /// </summary>
        public Visibility IsVipInfoShow
        {
            get
            {
                return _isVipValid ? Visibility.Visible : Visibility.Hidden;
            }
        }

        public Visibility IsUpdateVipShow
        {
            get
            {
                return _isVipValid ? Visibility.Hidden : Visibility.Visible;
            }
        }


        /// <summary>
        /// The panel setters are internal, so only code in this assembly (here, OnTaobaoExeStatus)
        /// changes which panel shows.
        /// </summary>
        public Visibility DownloadPannel
        {
            get => _downloadPannel;
            internal set
            {
                _downloadPannel = value;
                TriggerPropertyChanged("DownloadPannel");
            }
        }
        public Visibility OpenPannel
        {
            get => _openPannel;
            internal set
            {
                _openPannel = value;
                TriggerPropertyChanged("OpenPannel");
            }
        }
        public Visibility ReopenPannel
        {
            get => _reopenPannel;
            internal set
            {
                _reopenPannel = value;
                TriggerPropertyChanged("ReopenPannel");
            }
        }
        public Visibility SuccessPannel
        {
            get => _successPannel;
            internal set
            {
                _successPannel = value;
                TriggerPropertyChanged("SuccessPannel");
            }
        }
        public Visibility FinalVisible
        {
            get => _finalVisible;
            internal set
            {
                _finalVisible = value;
                TriggerPropertyChanged("FinalVisible");
            }
        }

        public string LiveCode
        {
            get => _liveCode;
            internal set
            {
                _liveCode = value;
                TriggerPropertyChanged("LiveCode");
            }
        }

        public string LiveUrl
        {
            get => _liveUrl;
            internal set
            {
                _liveUrl = value;
                TriggerPropertyChanged("LiveUrl");
            }
        }

        /// <summary>
        /// The getter builds a new DelegateCommand on each read. The action only publishes an
        /// OpenOrDownLoad request with the Download operation; subscribers carry out the actual
        /// work.
        /// </summary>
        public ICommand Download   //下载
        {
            get
            {
                return new DelegateCommand(() =>
                {

                    this.messageBus.Publish(new OpenOrDownLoad() { exeOperation = ExeOperation.Download }, false);

                });
            }
        }
        public ICommand Open   //打开
        {
            get
            {
                return new DelegateCommand(() =>
                {

                    this.messageBus.Publish(new OpenOrDownLoad() { exeOperation = ExeOperation.Open }, false);

                });
            }
        }
        public ICommand ReOpen   //重新打开
        {
            get
            {
                return new DelegateCommand(() =>
                {

                    this.messageBus.Publish(new OpenOrDownLoad() { exeOperation = ExeOperation.ReOpen }, false);

                });
            }
        }

        /// <summary>
        /// Does nothing when no URL is shown. When SetText throws, SetDataObject is tried. Only if
        /// both throw does it publish the failure tip and stop. If publishing the success tip
        /// throws, a different tip is published instead.
        /// </summary>
        public ICommand LiveUrlCopy   //URL复制
        {
            get
            {
                return new DelegateCommand(() =>
                {

                    if (string.IsNullOrEmpty(this._liveUrl)) return;
                    try
                    {
                        Clipboard.SetText(this._liveUrl);
                    }
                    catch
                    {
                        try
                        {
                            Clipboard.SetDataObject(this._liveUrl);
                        }
                        catch
                        {
                            this.messageBus.Publish(new TipDialog() { content = "复制失败,请手动复制", needReopen = false }, true);
                            return;
                        }
                    }
                    try
                    {
                        this.messageBus.Publish(new TipDialog() { content = "复制成功！", needReopen = false }, true);

                    }
                    catch
                    {
                        this.messageBus.Publish(new TipDialog() { content = "弹窗失败！", needReopen = false }, true);
                    }
                });
            }
        }

        /// <summary>
        /// Follows the same sequence as LiveUrlCopy, applied to the displayed live code.
        /// </summary>
        public ICommand LiveCodeCopy   //推流码复制
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    if (string.IsNullOrEmpty(this._liveCode)) return;
                    try
                    {
                        Clipboard.SetText(this._liveCode);
                    }
                    catch
                    {
                        try
                        {
                            Clipboard.SetDataObject(this._liveCode);
                        }
                        catch
                        {
                            this.messageBus.Publish(new TipDialog() { content = "复制失败,请手动复制", needReopen = false }, true);
                            return;
                        }
                    }
                    try
                    {
                        this.messageBus.Publish(new TipDialog() { content = "复制成功！", needReopen = false }, true);

                    }
                    catch
                    {
                        this.messageBus.Publish(new TipDialog() { content = "弹窗失败！", needReopen = false }, true);
                    }
                });
            }

        }

        /// <summary>
        /// Starts the bundled 64-bit executable from a folder under the application base directory,
        /// passing the "--portable" argument. The "runas" verb requests elevation, and it takes
        /// effect only with UseShellExecute set to true.
        /// </summary>
        public ICommand OpenObs
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    var basePath = AppDomain.CurrentDomain.BaseDirectory;
                    using Process openObs = new Process();
                    // With UseShellExecute true, the executable is looked up in WorkingDirectory,
                    // so the bare FileName below resolves against this folder.
                    openObs.StartInfo.WorkingDirectory = Path.Combine(basePath, @"OBS-Studio\bin\64bit");
                    openObs.StartInfo.FileName = "obs64.exe";
                    openObs.StartInfo.Arguments = "--portable";
                    openObs.StartInfo.UseShellExecute = true;
                    openObs.StartInfo.Verb = "runas";
                    // Nothing is started or reported when the executable is missing, or when the user
                    // refuses the elevation prompt (Start throws Win32Exception).
                    if (File.Exists(Path.Combine(basePath, @"OBS-Studio\bin\64bit", "obs64.exe")))
                    {
                        try
                        {
                            openObs.Start();
                        }
                        catch (System.ComponentModel.Win32Exception)
                        {
                            return;
                        }
                        // The report is sent only when Start returned without a Win32Exception.
                        // Disposing the Process object at the end of the lambda does not stop the
                        // started program.
                        this.reportService.SendOpenObs();
                    }
                });
            }
        }

        /// <summary>
        /// Publishes an empty GoToCharge message. What happens next is up to its subscribers.
        /// </summary>
        public ICommand Charge
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    this.messageBus.Publish(new GoToCharge(), false);

                });
            }
        }
    }
}
