/*
 * Holds per-room state and processes the messages that DanmuService forwards. Opening picks the
 * file that chat lines are recorded to, and join-room messages are passed straight on. Chat
 * messages are recorded, tagged by the keyword check and dropped by the block-word check before
 * OnChatMessage fires. Both word lists are slash-separated strings. Until OpenProcess runs,
 * recorded lines go to default.txt.
 */
using Calabash.Platform.Model;
using Ecommerce.Live.Assistant.Business.Common;
using System;
using System.IO;
using System.Text;

namespace Ecommerce.Live.Assistant.Business.DanmuServices
{
    internal class RoomSession : IRoomSession
    {
        public int RoomIndex { get; set; }
        public string PlatformId { get; set; }
        public string RoomId { get; set; }

        public string KeyWords { get; set; }
        public string BlackWords { get; set; }
        public string DingVoice { get; set; }
        public bool RoomConnected { get; set; }

        public bool DingValid { get; set; }
        /// <summary>
        /// Starts true, so every message counts as a keyword hit until this flag is turned off.
        /// </summary>
        public bool DingAllFilter { get; set; } = true ;
        public bool DingKeyFilter { get; set; }

        /// <summary>
        /// The path is built from the working directory at construction time, not from the
        /// executable's folder.
        /// </summary>
        private string recordPath = Path.Combine(Environment.CurrentDirectory, "danmuRecord", "default.txt");

        public RoomSession(int roomIndex)
        {
            RoomIndex = roomIndex;
            KeyWords = "";
            BlackWords = "";
            RoomConnected = false;
            DingVoice = "";
        }

        public event IRoomSession.Handler<ProtocolPreparedEventArgs> OnOpen;

        public event IRoomSession.Handler<JoinRoomMessage> OnJoinRoom;

        public event IRoomSession.Handler<UltraChatMessage> OnChatMessage;

        public void OpenProcess(ProtocolPreparedEventArgs e)
        {
            // An empty anchor name falls back to the room number, for example "3.txt" for room 3.
            var fileName = $"{e.AnchorInfo.Name}.txt";
            if (string.IsNullOrEmpty(e.AnchorInfo.Name))
            {
                recordPath = Path.Combine(Environment.CurrentDirectory, "danmuRecord", RoomIndex + ".txt");
            }
            else
            {
                // Characters a file name cannot hold, path separators among them, become "_", so the
                // record stays in danmuRecord.
                recordPath = Path.Combine(Environment.CurrentDirectory, "danmuRecord", string.Join("_", fileName.Split(Path.GetInvalidFileNameChars())));
            }
            // OnOpen is invoked directly, so a subscriber must be attached before the first open.
            OnOpen.Invoke(e);
        }

        public void JoinRoomProcess(JoinRoomMessage e)
        {
            // Invoked directly as well, so OnJoinRoom needs a subscriber before join messages
            // arrive.
            OnJoinRoom.Invoke(e);
        }

        public void ChatMessageProcess(ChatMessage msg)
        {
            // Only text containing ':' is recorded. It splits at the first colon, so "Tom:a:b"
            // gives nick "Tom" and text "a:b", and the local time is appended.
            if (msg.Text.Contains(":"))
            {
                var splited = msg.Text.Split(":", 2);
                var nickName = splited[0];
                var coreText = splited[1];
                DanmuRecord($"{nickName}:{coreText} {DateTime.Now.ToString()}{Environment.NewLine}");
            }
            var msgSend = new UltraChatMessage()
            {
                chatMsg = msg
            };
            // HasKeyWords needs both a keyword hit and DingValid. With DingAllFilter on, any
            // message qualifies once DingValid is true.
            if (KeyWordProcess(msg.Text) && DingValid)
            {
                msgSend.HasKeyWords = true;
            }
            // Recording happens above regardless of this check, so blocked messages are still
            // written to the file but never raised.
            if (BlackWordProcess(msg.Text))
            {
                OnChatMessage.Invoke(msgSend);
            }
        }

        /// <summary>
        /// Returns true when the text may pass. For example, "spam//ad" splits into "spam", "" and
        /// "ad"; the empty piece is skipped, and "buy ad" returns false. Matching is
        /// case-sensitive.
        /// </summary>
        private bool BlackWordProcess(string text)
        {
            if (!string.IsNullOrEmpty(BlackWords) && !string.IsNullOrWhiteSpace(BlackWords))
            {
                var words = BlackWords.Split("/");
                foreach (var word in words)
                {
                    if (!string.IsNullOrEmpty(word) && text.Contains(word))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// DingAllFilter returns true at once. Otherwise a blank KeyWords matches nothing, and
        /// "sale/gift" matches "big sale" but not "Sale".
        /// </summary>
        private bool KeyWordProcess(string msg)
        {
            if (DingAllFilter)
            {
                return true;
            }
            if (!string.IsNullOrEmpty(KeyWords) && !string.IsNullOrWhiteSpace(KeyWords))
            {
                var words = KeyWords.Split("/");
                foreach (var word in words)
                {
                    if (!string.IsNullOrEmpty(word) && msg.Contains(word))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private void DanmuRecord(string content)
        {
            // Creates the danmuRecord folder when it is missing. Each call opens the file, appends
            // UTF-8 text and closes it.
            Directory.CreateDirectory(Path.GetDirectoryName(recordPath));
            File.AppendAllText(recordPath, content, Encoding.UTF8);
        }
    }
}
