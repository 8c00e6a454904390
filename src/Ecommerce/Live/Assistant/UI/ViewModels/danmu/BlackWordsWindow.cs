/*
 * Edits the black-word text of a room session. Setting RoomSession copies the session's BlackWords
 * into the bound Content, and the user may replace Content with text built from a chosen file.
 * Confirm writes Content back to the session and closes the window, while Cancel closes it without
 * writing. RoomSession has to be set before Confirm runs.
 */
using Calabash.Common;
using Calabash.Common.UI;
using Calabash.UI;
using Ecommerce.Live.Assistant.Business.Common;
using Prism.Commands;
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace Ecommerce.Live.Assistant.UI.ViewModels.danmu
{
    [Inject(LifetimeType.InstancePerDependency, typeof(IViewModel), "vm.BlackWordsWindow")]
    class BlackWordsWindow : ViewModel
    {

        private IRoomSession roomSession;
        /// <summary>
        /// The setter reads BlackWords from the new session before storing it, so the editor opens
        /// showing the session's current words.
        /// </summary>
        public IRoomSession RoomSession
        {
            get => roomSession;
            set
            {
                Content = value.BlackWords;
                roomSession = value;
            }
        }
        private string _content;

        public BlackWordsWindow()
        {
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

        /// <summary>
        /// A file chosen in the dialog replaces Content completely instead of appending to it. A
        /// cancelled dialog leaves Content unchanged.
        /// </summary>
        public ICommand Loadin
        {
            get
            {
                return new DelegateCommand(() =>
                {
                    System.Windows.Forms.OpenFileDialog objOpenfile = new System.Windows.Forms.OpenFileDialog();  //选择文件对话框实例化
                    objOpenfile.Filter = "文本文件|*.txt;*.doc;*.docx";
                    if (objOpenfile.ShowDialog() == System.Windows.Forms.DialogResult.OK) //显示文件对话框
                    {
                        string file_path = objOpenfile.FileName;
                        Content = fileToString(file_path);
                    }
                });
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
                    // Nothing is written when no window argument is passed, so the session changes
                    // only through a confirm that carries its window.
                    if (window != null)
                    {
                        roomSession.BlackWords = this.Content;
                        window.Close();
                    }
                });
            }
        }

        /// <summary>
        /// The file's lines, trimmed, joined with "/", the separator of the black words. An
        /// unreadable or empty file gives an empty string.
        /// </summary>
        private string fileToString(string filePath)
        {
            string line;
            string result = "";
            try
            {
                using (StreamReader sr = new StreamReader(filePath))
                {
                    while ((line = sr.ReadLine()) != null)
                    {
                        // Lines are trimmed before joining. For example, " a " and "b" give "a/b",
                        // and a blank first line still leaves the result empty, so the next line
                        // starts it.
                        result = result == "" ? line.Trim() : result + "/" + line.Trim();
                    }
                }
            }
            catch (Exception e)
            {
                // A read error is only written to the console. Any lines read before the error are
                // kept and returned.
                Console.WriteLine("The file could not be read:");
                Console.WriteLine(e.Message);
            }
            return result.Trim();
        }

    }
}
