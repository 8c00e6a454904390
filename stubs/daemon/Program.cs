// Stand-in for the danmu protocol daemon (daemon.exe), which reaches the live platforms: it holds the
// mutex that DaemonComponent looks for while it runs, and serves the named pipe that DaemonSession
// connects to with the Calabash.Protocol messages, one a line (MessageSerializer), each connection
// about one room. The platform is a text file per room beside it, room-<room id>.txt: its first line
// names the anchor; each line added while the room is open is danmu, "+name" a viewer who joins, any
// other line a chat, "name:text" (the sender is named in the text only, where RoomSession and
// DanmuWindow read it).
// It ends on the exit event where named events exist (Windows), else when the process that started
// it ends. --debug and --enable-pipe are taken and change nothing: the pipe is its only channel.
using Calabash.Platform.Model;
using Calabash.Protocol;
using Calabash.Protocol.Common;
using Calabash.Protocol.Daemon;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Daemon
{
    static class Program
    {
        private const string PipeName = "Calabash.Business.Daemon";

        static int Main(string[] args)
        {
            var options = args.Select(p => p.TrimStart('-').Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
            using var mutex = new Mutex(false, options["app-mutex-name"]);
            try
            {
                // Held by another daemon: that one serves. (DaemonComponent holds it for a moment
                // only, when it looks.)
                if (!mutex.WaitOne(1000))
                {
                    return 1;
                }
            }
            catch (AbandonedMutexException)
            {
            }
            _ = Serve();
            WaitForExit(options["exit-eventName"]);
            mutex.ReleaseMutex();
            return 0;
        }

        private static void WaitForExit(string exitEventName)
        {
            if (OperatingSystem.IsWindows())
            {
                using var exit = new EventWaitHandle(false, EventResetMode.ManualReset, exitEventName);
                exit.WaitOne();
                return;
            }
            // Once the parent has ended, another process adopts this one.
            var parent = ParentId();
            while (ParentId() == parent)
            {
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// The fourth field of /proc/self/stat, which follows the command name in brackets.
        /// </summary>
        private static int ParentId()
        {
            var stat = File.ReadAllText("/proc/self/stat");
            return int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
        }

        /// <summary>
        /// Each DaemonSession opens a connection of its own: every client gets a pipe instance.
        /// </summary>
        private static async Task Serve()
        {
            while (true)
            {
                var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                await pipe.WaitForConnectionAsync();
                _ = Task.Run(() => new Connection(pipe).Run());
            }
        }
    }

    /// <summary>
    /// One client: its room, opened by ConnectRoomReq, closed by CloseRoomReq or when the client goes.
    /// </summary>
    class Connection
    {
        private static readonly Encoding encoding = new UTF8Encoding(false);

        private readonly NamedPipeServerStream pipe;
        private readonly StreamWriter writer;
        private CancellationTokenSource room;

        public Connection(NamedPipeServerStream pipe)
        {
            this.pipe = pipe;
            writer = new StreamWriter(pipe, encoding) { AutoFlush = true, NewLine = "\n" };
        }

        public async Task Run()
        {
            try
            {
                Send(new WelcomeResp());
                var reader = new StreamReader(pipe, encoding);
                string line;
                while ((line = await reader.ReadLineAsync()) != null)
                {
                    Handle(MessageSerializer.FromLine(line));
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                room?.Cancel();
                pipe.Dispose();
            }
        }

        private void Handle(IMessage message)
        {
            switch (message)
            {
                case GetSupportPlatformListReq _:
                    Send(new GetSupportPlatformListResp { List = new List<PlatformInfo> { new PlatformInfo { Id = "taobao" } } });
                    break;
                case SelectRoomReq _:
                    Send(new SelectRoomResp());
                    break;
                case ConnectRoomReq connect:
                    Open(connect.room);
                    break;
                case CloseRoomReq _:
                    room?.Cancel();
                    room = null;
                    Send(new RoomClosedResp());
                    break;
            }
        }

        private void Open(string roomId)
        {
            var path = Path.Combine(AppContext.BaseDirectory, "room-" + roomId + ".txt");
            if (!File.Exists(path))
            {
                Send(new RoomOpenErrorResp());
                return;
            }
            var offset = new FileInfo(path).Length;
            var anchor = File.ReadLines(path).FirstOrDefault();
            room = new CancellationTokenSource();
            Send(new RoomOpenResp { InitData = new ProtocolPreparedEventArgs { AnchorInfo = new UserInfo { Name = anchor } } });
            _ = Follow(path, offset, room.Token);
        }

        /// <summary>
        /// Sends the complete lines added to the room's file since offset, every 200 ms.
        /// </summary>
        private async Task Follow(string path, long offset, CancellationToken token)
        {
            try
            {
                while (true)
                {
                    await Task.Delay(200, token);
                    byte[] added;
                    using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    {
                        added = new byte[Math.Max(0, file.Length - offset)];
                        file.Position = offset;
                        file.ReadExactly(added);
                    }
                    var end = Array.LastIndexOf(added, (byte)'\n');
                    if (end < 0)
                    {
                        continue;
                    }
                    offset += end + 1;
                    var items = encoding.GetString(added, 0, end).Split('\n').Select(p => p.TrimEnd('\r')).Where(p => p.Length > 0).Select(ToDanmu).ToList();
                    if (items.Count > 0)
                    {
                        Send(new DanmuResp { items = items });
                    }
                }
            }
            catch (Exception e) when (e is OperationCanceledException || e is IOException || e is ObjectDisposedException)
            {
            }
        }

        private static DanmuItem ToDanmu(string line)
        {
            DanmuMessage data = line.StartsWith("+")
                ? new JoinRoomMessage { FromUser = new UserInfo { Name = line.Substring(1) } }
                : new ChatMessage { FromUser = new UserInfo(), Text = line };
            return new DanmuItem { data = data };
        }

        private void Send(IMessage message)
        {
            lock (writer)
            {
                writer.WriteLine(MessageSerializer.ToLine(message));
            }
        }
    }
}
