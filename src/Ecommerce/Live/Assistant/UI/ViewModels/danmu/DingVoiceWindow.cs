/*
 * Lets the user choose the alert sound path and the key-word text for a room session. The sound
 * path is read from application storage under "Danmu"/"DingVoicePath" at construction. Choosing a
 * file saves the path back there at once. Setting RoomSession loads the session's key words into
 * Content, and Confirm copies both the path and the key words into the session. RoomSession must
 * be set before Confirm runs.
 */
using Calabash.Common;
using Calabash.Common.UI;
using Calabash.UI;
using System.Windows.Input;
using System.Windows;
using Prism.Commands;
using Ecommerce.Live.Assistant.Business.Common;
using System.IO;

namespace Ecommerce.Live.Assistant.UI.ViewModels.danmu
{
    [Inject(LifetimeType.InstancePerDependency, typeof(IViewModel), "vm.DingVoiceWindow")]
    class DingVoiceWindow : ViewModel
    {
        private IMessageBus messageBus;
        private IApplicationStorage applicationStorage;

        private string _content;
        private string _dingVoice;
        private string _dingVoicePath;
        private IRoomSession roomSession;
        public DingVoiceWindow(IMessageBus messageBus, IApplicationStorage applicationStorage)
        {
            this.messageBus = messageBus;
            this.applicationStorage = applicationStorage;
            // The initial path comes from storage, not from the session's current DingVoice.
            this.applicationStorage.GetValue("Danmu", "DingVoicePath", out string path);
            this.DingVoicePath = path;
        }

        public string Content
        {
            get => _content;
            set
            {
                _content = value;
                TriggerPropertyChanged("Content");
            }
        }

        public string DingVoice
        {
            get => _dingVoice;
            set
            {
                _dingVoice = value;
                TriggerPropertyChanged("DingVoice");
            }
        }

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

        public ICommand Confirm
        {
            get
            {
                return new DelegateCommand<Window>(window =>
                {
                    if (window != null)
                    {
                        // Nothing is written without a window argument. With one, both values are
                        // written before the window closes.
                        roomSession.DingVoice = this.DingVoicePath;
                        roomSession.KeyWords = this.Content;
                        window.Close();
                    }
                });
            }
        }

        /// <summary>
        /// A cancelled dialog changes nothing. A chosen file is saved to storage immediately, even
        /// if the window is later cancelled, but the session is updated only on Confirm.
        /// </summary>
        public ICommand SelectDingVoice
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    var objOpenfile = new System.Windows.Forms.OpenFileDialog();  //选择文件对话框实例化
                    objOpenfile.Filter = "声音文件|*.wav";
                    if (objOpenfile.ShowDialog() == System.Windows.Forms.DialogResult.OK) //显示文件对话框
                    {
                        this.DingVoicePath = objOpenfile.FileName;
                        this.applicationStorage.SetValue("Danmu", "DingVoicePath", this.DingVoicePath);
                    }
                });
            }
        }

        /// <summary>
        /// Points at the default sound file that DanmuWindow extracts into the base directory.
        /// Unlike SelectDingVoice, this choice is not saved to storage.
        /// </summary>
        public ICommand SetTbDingVoice
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    this.DingVoicePath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "ding.wav");
                });
            }
        }

        public string DingVoicePath
        {
            get => _dingVoicePath;
            set
            {
                _dingVoicePath = value;
                TriggerPropertyChanged("DingVoicePath");
            }
        }

        /// <summary>
        /// Loads the session's current key words into Content for editing, before the session is
        /// stored.
        /// </summary>
        public IRoomSession RoomSession
        {
            get => roomSession;
            set
            {
                Content = value.KeyWords;
                roomSession = value;
            }
        }
    }
}
