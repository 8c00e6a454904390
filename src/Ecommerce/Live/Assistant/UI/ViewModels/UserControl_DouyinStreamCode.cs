/*
 * Drives the Douyin stream-code panel. Message-bus subscriptions made at construction fill its
 * bound properties. Its commands publish requests back onto the bus, copy values to the clipboard
 * or launch a bundled OBS build. The DouyinStreamCode authority flag, stored through IsVipValid,
 * gates the work: status and stream-code messages change the panels and codes only while it is
 * true, and it also switches between the info and upgrade sections. VipUpdate messages refill the
 * nickname, expiry, remaining days and avatar from IVipService. Handlers that touch bound state
 * run through the application dispatcher so the UI thread sees the changes.
 */
using Calabash.Common;
using Calabash.Common.UI;
using Calabash.UI;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Business.Common.Messages.DouyinStreamCode;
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
    /// The Inject attribute registers this view model as IViewModel under the key
    /// vm.usercontrol.douyinStreamCode with LifetimeType.Singleton.
    /// </summary>
    [Inject(LifetimeType.Singleton, typeof(IViewModel), "vm.usercontrol.douyinStreamCode")]
    class UserControl_DouyinStreamCode : ViewModel
    {
        private ImageSource _faceUrl;

        private string _nickName;

        private string _expireTime;

        private string _remainDays;

        /// <summary>
        /// Read only at the moment a status or stream-code message arrives; changing it later does
        /// not redo the panels or codes already shown.
        /// </summary>
        private bool _isVipValid;

        /// <summary>
        /// OnDouyinExeStatus makes at most one of these three step panels visible.
        /// </summary>
        private Visibility _downloadPannel = Visibility.Collapsed;

        private Visibility _openPannel = Visibility.Collapsed;

        private Visibility _successPannel = Visibility.Collapsed;

        /// <summary>
        /// Becomes visible only after a successful StreamCode message arrives while the authority
        /// flag is set.
        /// </summary>
        private Visibility _finalVisible = Visibility.Collapsed;

        private string _liveCode;

        private string _liveUrl;

        private readonly IMessageBus messageBus;
        private readonly IVipService vipService;
        private readonly IAuthority authority;
        private readonly IReportService reportService;
        private readonly IImageConvertService imageConvertService;

        public UserControl_DouyinStreamCode(IMessageBus messageBus, IVipService vipService, IAuthority authority, IReportService reportService, IImageConvertService imageConvertService)
        {
            this.messageBus = messageBus;
            this.vipService = vipService;
            this.authority = authority;
            this.reportService = reportService;
            this.imageConvertService = imageConvertService;

            // Subscriptions are made once, here, and nothing in this class removes them.
            DouyinStreamCodeInit();
        }

        private void DouyinStreamCodeInit()
        {
            //抖音推流码相关消息订阅
            messageBus.Subscre<DouyinExeStatus>(OnDouyinExeStatus, 9999);
            messageBus.Subscre<StreamCode>(OnStreamCode, 9999);
            messageBus.Subscre<AuthorityUpdate>(OnAutUpdate, 9999);
            // A VipUpdate only refreshes the user info section; the authority flag itself comes
            // only from AuthorityUpdate.
            messageBus.Subscre<VipUpdate>(OnLogin, 9999);
        }

        /// <summary>
        /// 抖音页面状态
        /// </summary>
        /// <param name="t"></param>
        private void OnDouyinExeStatus(DouyinExeStatus t)
        {
            // With no WPF Application there is no dispatcher to marshal onto, so the status
            // message is dropped.
            if (Application.Current == null)
            {
                return;
            }
            Application.Current.Dispatcher.Invoke(() =>
            {
                // All three panels are collapsed first so a new status replaces the old one, and
                // without authority they stay collapsed. For example, needOpen with the flag set
                // leaves only OpenPannel visible, while the same message with the flag cleared
                // leaves all three hidden.
                DownloadPannel = Visibility.Collapsed;
                OpenPannel = Visibility.Collapsed;
                SuccessPannel = Visibility.Collapsed;
                if (_isVipValid)
                {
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
                        // Any other status value leaves all three panels collapsed.
                        default:
                            break;
                    }
                }
            });
        }

        /// <summary>
        /// 推流码获取状态
        /// </summary>
        /// <param name="s"></param>
        private void OnStreamCode(StreamCode s)
        {
            // Dispatcher.Invoke runs the update synchronously on the UI thread, so the thread that
            // published the message waits for it to finish.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (_isVipValid)
                {
                    // On a failed result the final section is hidden, but LiveCode and LiveUrl are
                    // still overwritten with whatever the message carries. Without authority, the
                    // previous values are kept.
                    FinalVisible = s.IsSuccess ? Visibility.Visible : Visibility.Collapsed;
                    LiveCode = s.LiveCode;
                    LiveUrl = s.LiveUrl;
                }
            });
        }

        /// <summary>
        /// 权限更新
        /// </summary>
        /// <param name="a"></param>
        private void OnAutUpdate(AuthorityUpdate a)
        {
            // Other authority keys are ignored. Going through the IsVipValid setter also raises
            // change notices for IsVipInfoShow and IsUpdateVipShow, which are computed from the
            // same field.
            if (a.Key == AuthorityKeys.DouyinStreamCode)
            {
                IsVipValid = a.Value;
            }
        }

        /// <summary>
        /// 登录后更新信息界面
        /// </summary>
        /// <param name="e"></param>
        private void OnLogin(VipUpdate e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // The setters raise property-change notices for bound controls, so the refresh is
                // run on the UI thread.
                UserInfoPageUpdate();
            });
        }

        /// <summary>
        /// 用户信息更新
        /// </summary>
        private void UserInfoPageUpdate()
        {
            UserInfo userInfo = vipService.GetUserInfo();
            NickName = userInfo.NickName;
            // Expiry data is read for the douyin entry only. ExpireTime becomes its own ToString
            // text followed by 过期, and RemainDays 12 gives the text 剩余12天.
            VipInfo vipInfo = vipService.GetVipInfo("douyin");
            ExpireTime = $"{vipInfo.ExpireTime.ToString()}过期";
            RemainDays = "剩余" + $"{vipInfo.RemainDays}" + "天";
            // Any exception while loading the avatar is swallowed and the previous FaceUrl image
            // stays. A null or empty FaceUrl also keeps it.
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

        #region 定义绑定属性
        public ImageSource FaceUrl
        {
            get
            {
                return _faceUrl;
            }
            set
            {
                _faceUrl = value;
                TriggerPropertyChanged("FaceUrl");
            }
        }
        public string NickName
        {
            get
            {
                return _nickName;
            }
            set
            {
                _nickName = value;
                TriggerPropertyChanged("NickName");
            }
        }
        public string ExpireTime
        {
            get
            {
                return _expireTime;
            }
            set
            {
                _expireTime = value;
                TriggerPropertyChanged("ExpireTime");
            }
        }
        public string RemainDays
        {
            get
            {
                return _remainDays;
            }
            set
            {
                _remainDays = value;
                TriggerPropertyChanged("RemainDays");
            }
        }

        public bool IsVipValid
        {
            get
            {
                return _isVipValid;
            }
            set
            {
                _isVipValid = value;
                TriggerPropertyChanged("IsVipValid");
                // IsVipInfoShow and IsUpdateVipShow have no fields of their own, so they must be
                // notified here whenever the flag changes.
                TriggerPropertyChanged("IsVipInfoShow");
                TriggerPropertyChanged("IsUpdateVipShow");
            }
        }
        public Visibility IsVipInfoShow
        {
            get
            {
                if (_isVipValid)
                {
                    return Visibility.Visible;
                }
                return Visibility.Collapsed;
            }
        }
        /// <summary>
        /// This is the inverse of IsVipInfoShow, so for any flag value exactly one of the two is
        /// Visible.
        /// </summary>
        public Visibility IsUpdateVipShow
        {
            get
            {
                if (_isVipValid)
                {
                    return Visibility.Collapsed;
                }
                return Visibility.Visible;
            }
        }
        public Visibility DownloadPannel
        {
            get
            {
                return _downloadPannel;
            }
            // The setters are internal; within this class only OnDouyinExeStatus changes the three
            // panels.
            internal set
            {
                _downloadPannel = value;
                TriggerPropertyChanged("DownloadPannel");
            }
        }
        public Visibility OpenPannel
        {
            get
            {
                return _openPannel;
            }
            internal set
            {
                _openPannel = value;
                TriggerPropertyChanged("OpenPannel");
            }
        }

        public Visibility SuccessPannel
        {
            get
            {
                return _successPannel;
            }
            internal set
            {
                _successPannel = value;
                TriggerPropertyChanged("SuccessPannel");
            }
        }
        public Visibility FinalVisible
        {
            get
            {
                return _finalVisible;
            }
            internal set
            {
                _finalVisible = value;
                TriggerPropertyChanged("FinalVisible");
            }
        }
        /// <summary>
        /// 推流码
        /// </summary>
        public string LiveCode
        {
            get
            {
                return _liveCode;
            }
            internal set
            {
                _liveCode = value;
                TriggerPropertyChanged("LiveCode");
            }
        }

        /// <summary>
        /// 直播间地址
        /// </summary>
        public string LiveUrl
        {
            get
            {
                return _liveUrl;
            }
            internal set
            {
                _liveUrl = value;
                TriggerPropertyChanged("LiveUrl");
            }
        }
        #endregion

        #region 定义命令

        public ICommand Download
        {
            get
            {
                // Each read of a command property builds a new DelegateCommand, and none of the
                // commands here has a can-execute check.
                return new DelegateCommand(() =>
                {
                    // Only publishes the request with the Download operation; this class does no
                    // install work itself.
                    messageBus.Publish(new OpenOrDownLoad() { exeOperation = ExeOperation.Download }, false);
                });
            }
        }
        public ICommand Open
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    messageBus.Publish(new OpenOrDownLoad() { exeOperation = ExeOperation.Open }, false);
                });
            }
        }

        public ICommand LiveUrlCopy
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // When there is no URL yet, nothing is copied and no tip is shown.
                    if (string.IsNullOrEmpty(_liveUrl))
                    {
                        return;
                    }
                    try
                    {
                        // SetText is tried first, and SetDataObject is the fallback if it throws.
                        // The failure tip is published, and the success tip skipped, only when
                        // both throw.
                        Clipboard.SetText(_liveUrl);
                    }
                    catch
                    {
                        try
                        {
                            Clipboard.SetDataObject(_liveUrl);
                        }
                        catch
                        {
                            messageBus.Publish(new Business.Common.Messages.TipDialog() { content = "复制失败,请手动复制", needReopen = false }, true);
                            return;
                        }
                    }
                    try
                    {
                        // If publishing the success tip throws, a second tip is published instead;
                        // an exception from that one is not caught.
                        messageBus.Publish(new Business.Common.Messages.TipDialog() { content = "复制成功！", needReopen = false }, true);
                    }
                    catch
                    {
                        messageBus.Publish(new Business.Common.Messages.TipDialog() { content = "弹窗失败！", needReopen = false }, true);
                    }
                });
            }
        }
        public ICommand LiveCodeCopy
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // Uses the same copy steps as LiveUrlCopy, applied to the stream code.
                    if (string.IsNullOrEmpty(_liveCode))
                    {
                        return;
                    }
                    try
                    {
                        Clipboard.SetText(_liveCode);
                    }
                    catch
                    {
                        try
                        {
                            Clipboard.SetDataObject(_liveCode);
                        }
                        catch
                        {
                            messageBus.Publish(new Business.Common.Messages.TipDialog() { content = "复制失败,请手动复制", needReopen = false }, true);
                            return;
                        }
                    }
                    try
                    {
                        messageBus.Publish(new Business.Common.Messages.TipDialog() { content = "复制成功！", needReopen = false }, true);
                    }
                    catch
                    {
                        messageBus.Publish(new Business.Common.Messages.TipDialog() { content = "弹窗失败！", needReopen = false }, true);
                    }
                });
            }

        }

        public ICommand OpenObs
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // The executable is resolved under the application base directory in
                    // OBS-Studio\bin\64bit. The working directory is set to the same folder, and
                    // --portable is passed as its argument.
                    var basePath = AppDomain.CurrentDomain.BaseDirectory;
                    using Process process = new Process();
                    process.StartInfo.WorkingDirectory = Path.Combine(basePath, "OBS-Studio\\bin\\64bit");
                    process.StartInfo.FileName = "obs64.exe";
                    process.StartInfo.Arguments = "--portable";
                    process.StartInfo.UseShellExecute = true;
                    // The runas verb needs UseShellExecute and asks for elevation; if the user
                    // declines, Start throws Win32Exception, nothing is started and no usage report
                    // is sent.
                    process.StartInfo.Verb = "runas";
                    // If obs64.exe is absent, the command does nothing and shows no message; the
                    // unused Process is disposed at the end of the lambda.
                    if (File.Exists(Path.Combine(basePath, "OBS-Studio\\bin\\64bit", "obs64.exe")))
                    {
                        try
                        {
                            process.Start();
                        }
                        catch (System.ComponentModel.Win32Exception)
                        {
                            return;
                        }
                        // The usage report is sent only after Start returns without throwing.
                        reportService.SendOpenObs();
                    }
                });
            }
        }
        public ICommand Charge
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    // Publishes an empty GoToCharge message; no state in this class changes.
                    messageBus.Publish(new Business.Common.Messages.GoToCharge(), false);
                });
            }
        }
        #endregion

    }
}
