/*
 * Shows live danmu for one room session. Setting RoomSession hooks the session's open, join and
 * chat events, which fill the room name, a rolling list of recent joins and a rolling list of
 * recent chat lines. List changes run through the application dispatcher and are dropped when
 * there is no current application. A chat flagged with key words toggles MediaElementEnable off
 * and on. DanmuWindow_IsEnabledChanged, called for an enabled MediaElement, plays the session's
 * sound after extracting a default sound file from the assembly resources if that file is missing.
 * Other commands toggle two time displays and open the record folder.
 */
using Calabash.Common;
using Calabash.Common.UI;
using Calabash.Platform.Model;
using Calabash.UI;
using Ecommerce.Live.Assistant.Business.Common;
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Windows;
using System.Windows.Input;
using System.Linq;
using System.Diagnostics;
using Prism.Commands;
using System.Windows.Controls;


namespace Ecommerce.Live.Assistant.UI.ViewModels.danmu
{
    [Inject(LifetimeType.InstancePerDependency, typeof(IViewModel), "vm.DanmuWindow")]
    class DanmuWindow : ViewModel
    {

        /// <summary>
        /// These are the texts shown before the session reports its index and anchor name.
        /// </summary>
        private string _roomIndex = "直播间1";
        private string _roomName = "弹幕连接中，请稍后...";
        private string _watcherNum = "0观看";
        private Visibility _timeShow1 = Visibility.Hidden;
        private Visibility _timeShow2 = Visibility.Hidden;
        private ObservableCollection<JoinRoomObj> _joinRoomList = new ObservableCollection<JoinRoomObj>();
        private ObservableCollection<ChatObj> _chatList = new ObservableCollection<ChatObj>();

        /// <summary>
        /// This is where the default sound is extracted. DingVoiceWindow.SetTbDingVoice selects the
        /// same path.
        /// </summary>
        string LocalDingPath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "ding.wav");
        private IRoomSession roomSession;
        /// <summary>
        /// The setter runs InitSession, which reads the session's RoomIndex and subscribes the
        /// handlers, so the value must not be null.
        /// </summary>
        public IRoomSession RoomSession
        {
            get => roomSession;
            set
            {
                roomSession = value;
                InitSession();
            }
        }

        public string RoomIndex
        {
            get => _roomIndex;
            set
            {
                _roomIndex = value;
                TriggerPropertyChanged("RoomIndex");
            }
        }

        public string RoomName
        {
            get => _roomName;
            set
            {
                _roomName = value;
                TriggerPropertyChanged("RoomName");
            }
        }

        public string WatchNum
        {
            get => _watcherNum;
            set
            {
                _watcherNum = value;
                TriggerPropertyChanged("WatchNum");
            }
        }

        /// <summary>
        /// TimeShowCheck1 and TimeShow1 are kept in step only by TimeShowChange1. Setting one of
        /// them directly does not update the other.
        /// </summary>
        private bool _timeShowCheck1;
        public bool TimeShowCheck1
        {
            get => _timeShowCheck1;
            set
            {
                _timeShowCheck1 = value;
                TriggerPropertyChanged("TimeShowCheck1");
            }
        }

        public Visibility TimeShow1
        {
            get => _timeShow1;
            set
            {
                _timeShow1 = value;
                TriggerPropertyChanged("TimeShow1");
            }
        }

        private bool _timeShowCheck2;
        public bool TimeShowCheck2
        {
            get => _timeShowCheck2;
            set
            {
                _timeShowCheck2 = value;
                TriggerPropertyChanged("TimeShowCheck2");
            }
        }

        public Visibility TimeShow2
        {
            get => _timeShow2;
            set
            {
                _timeShow2 = value;
                TriggerPropertyChanged("TimeShow2");
            }
        }

        public ObservableCollection<JoinRoomObj> JoinRoomList
        {
            get => _joinRoomList;
            set
            {
                _joinRoomList = value;
                TriggerPropertyChanged("JoinRoomList");
            }
        }

        public ObservableCollection<ChatObj> ChatList
        {
            get => _chatList;
            set
            {
                _chatList = value;
                TriggerPropertyChanged("ChatList");
            }
        }

        /// <summary>
        /// Flips the flag and derives the visibility from it. For example, a flag of false becomes
        /// true and TimeShow1 becomes Visible.
        /// </summary>
        public ICommand TimeShowChange1
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    TimeShowCheck1 = !TimeShowCheck1;
                    TimeShow1 = TimeShowCheck1 ? Visibility.Visible : Visibility.Hidden;
                });
            }
        }

        public ICommand TimeShowChange2
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    TimeShowCheck2 = !TimeShowCheck2;
                    TimeShow2 = TimeShowCheck2 ? Visibility.Visible : Visibility.Hidden;
                });
            }
        }

        /// <summary>
        /// The folder is built from the process's current directory, unlike the sound path, which
        /// uses the base directory. It is created first, so Explorer is given a folder that exists.
        /// </summary>
        public ICommand OpenDanmuRecord   //查看弹幕数据
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    var RecordPath = Path.Combine(Environment.CurrentDirectory, @"danmuRecord");
                    if (!Directory.Exists(RecordPath))
                    {
                        Directory.CreateDirectory(RecordPath);
                    }
                    Process.Start("explorer.exe", RecordPath);
                });
            }
        }

        private void InitSession()
        {
            RoomIndex = "直播间" + RoomSession.RoomIndex;
            roomSession.OnOpen += OnOpen;
            roomSession.OnJoinRoom += OnJoinRoom;
            roomSession.OnChatMessage += OnChatMessage;
        }
        /// <summary>
        /// Replaces the placeholder room name with the anchor name once the session reports it is
        /// open.
        /// </summary>
        private void OnOpen(ProtocolPreparedEventArgs t)
        {
            RoomName = t.AnchorInfo.Name;
        }

        private void OnJoinRoom(JoinRoomMessage t)
        {
            // The time uses "HH", a 24-hour clock.
            var joinObj = new JoinRoomObj()
            {
                UserName = t.FromUser.Name,
                Time = DateTime.Now.ToString("HH:mm:ss"),
            };
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // Caps the list at 20 entries: when the 21st join arrives, the oldest entry at
                // index 0 is removed before the new one is added.
                if (JoinRoomList.Count >= 20)
                {
                    JoinRoomList.Remove(JoinRoomList[0]);
                }
                JoinRoomList.Add(joinObj);
            });
        }

        private void OnChatMessage(UltraChatMessage msg)
        {
            // A text containing ':' is split only when the sender name is empty. The first part
            // then becomes the name and the second part the content; for example, "Ann:hi" gives
            // Ann and hi.
            var chatMsg = msg.chatMsg;
            var uname = chatMsg.FromUser.Name;
            var content = chatMsg.Text;
            if (chatMsg.Text.Contains(":"))
            {
                var list = chatMsg.Text.Split(":");
                if (string.IsNullOrEmpty(uname))
                {
                    uname = list[0];
                    content = list[1];
                }
            }

            var chatObj = new ChatObj()
            {
                UserName = uname,
                Content = content,
                Time = DateTime.Now.ToString("HH:mm:ss"),
            };
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // Caps the chat list at 30 lines, removing the oldest one first.
                if (ChatList.Count >= 30)
                {
                    ChatList.Remove(ChatList[0]);
                }
                ChatList.Add(chatObj);

                if (msg.HasKeyWords)
                {
                    // Setting false and then true makes the value change to true every time, so an
                    // element bound to this flag sees a new enable even when the flag was already
                    // true.
                    MediaElementEnable = false;
                    MediaElementEnable = true;
                }
            });
        }

        private bool _mediaElementEnable;
        public bool MediaElementEnable
        {
            get { return _mediaElementEnable; }
            set { _mediaElementEnable = value; TriggerPropertyChanged("MediaElementEnable"); }
        }

        /// <summary>
        /// Only a change to enabled plays anything. The default sound is extracted first if it is
        /// missing. The session's DingVoice then plays only if that file exists, so a path that
        /// does not exist plays nothing.
        /// </summary>
        void DanmuWindow_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                if ((sender as MediaElement).IsEnabled)
                {
                    if (!File.Exists(LocalDingPath))
                    {
                        CreateFileFromStream(GetDefaultDingAudioStream());
                    }
                    if (File.Exists(roomSession.DingVoice))
                    {
                        (sender as MediaElement).Source = new Uri(roomSession.DingVoice,UriKind.RelativeOrAbsolute);
                        (sender as MediaElement).Play();
                    }
                }
            });
        }


        /// <summary>
        /// Opens the first manifest resource as a .resources set and returns the first entry whose
        /// key contains "ding.wav", as a Stream. Any exception, or finding no match, returns null.
        /// </summary>
        private Stream GetDefaultDingAudioStream()
        {
            Stream stream = null;
            try
            {
                Assembly assembly = this.GetType().Assembly;
                var cultureResourceName = assembly.GetManifestResourceNames().FirstOrDefault();
                using (ResourceReader reader = new ResourceReader(assembly.GetManifestResourceStream(cultureResourceName)))
                {

                    foreach (DictionaryEntry resEntry in reader)
                    {
                        if (resEntry.Key.ToString().Contains("ding.wav"))
                        {
                            stream = resEntry.Value as Stream;
                            break;
                        }
                    }
                }
            }
            catch { }

            return stream;

        }

        /// <summary>
        /// Does nothing when the stream is null or the file already exists, so an existing sound
        /// file is never overwritten.
        /// </summary>
        private void CreateFileFromStream(Stream stream)
        {
            if (stream == null)
            {
                return;
            }
            if (File.Exists(LocalDingPath))
            {
                return;
            }
            using (var fileStream = new FileStream(LocalDingPath, FileMode.Create, FileAccess.Write))
            {
                stream.CopyTo(fileStream);
            }
        }
    }
    /// <summary>
    /// One row of ChatList. Time holds the arrival time as "HH:mm:ss" text.
    /// </summary>
    public class ChatObj
    {
        public string UserName { get; set; }
        public string Content { get; set; }
        public string Time { get; set; }
    }

    /// <summary>
    /// One row of JoinRoomList, with the same time format as ChatObj.
    /// </summary>
    public class JoinRoomObj
    {
        public string UserName { get; set; }
        public string Time { get; set; }

    }
}
