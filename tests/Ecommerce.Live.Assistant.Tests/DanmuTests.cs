using Autofac;
using Calabash.Common;
using Calabash.Platform.Model;
using Ecommerce.Live.Assistant.AppHost;
using Ecommerce.Live.Assistant.Business;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Business.Common.Messages;
using Ecommerce.Live.Assistant.Business.DanmuServices;
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Resources;
using System.Threading.Channels;
using System.Threading.Tasks;
using Xunit;

namespace Ecommerce.Live.Assistant.Tests
{
    /// <summary>
    /// The danmu manager through the daemon's stand-in, which the start runs from the tests' folder. The
    /// daemon's mutex and pipe are machine-wide, and the start tests run it too: one collection for them
    /// all.
    /// </summary>
    [Collection("HttpClient.DefaultProxy")]
    public class DanmuTests
    {
        /// <summary>
        /// Every wait on the daemon or on a room event gives up after this long, so a broken pipe
        /// fails the test instead of hanging it.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        [Fact]
        public async Task ARoomConnectedThroughTheDaemonShowsFiltersAndRecordsItsDanmu()
        {
            using var standIn = new StandInServer();
            using var container = AppBuilder.Build("Calabash", "draleno");
            var completed = new TaskCompletionSource<bool>();
            // The subscription is made before Initialize, so the completion event cannot fire
            // before anyone listens for it.
            container.Resolve<IMessageBus>().Subscre<ComponetInitializeCompleted>(e => completed.TrySetResult(true), 1);
            container.Resolve<IComponentManger>().Initialize();
            await completed.Task.WaitAsync(Timeout);
            var daemon = container.Resolve<IDaemonComponent>();
            // The daemon is polled at most 50 times, 200 ms apart, which gives it the same 10
            // seconds as Timeout.
            for (var i = 0; i < 50 && !daemon.ready; i++)
            {
                await Task.Delay(200);
            }
            Assert.True(daemon.ready);

            // The platform: the room's file beside daemon.exe, its first line the anchor, whose "/"
            // becomes "_" in the record's name.
            var roomId = Guid.NewGuid().ToString("N");
            var roomFile = Path.Combine(AppContext.BaseDirectory, "room-" + roomId + ".txt");
            // The record is written under the current directory, while the room's file lives
            // beside the daemon in the base directory.
            var record = Path.Combine(Environment.CurrentDirectory, "danmuRecord", "shop_anchor" + roomId + ".txt");
            File.WriteAllText(roomFile, "shop/anchor" + roomId + "\n");

            var rooms = container.Resolve<IRoomService>();
            var room = (RoomSession)rooms.CreateRoom();
            room.PlatformId = "taobao";
            room.RoomId = roomId;
            var opened = new TaskCompletionSource<ProtocolPreparedEventArgs>();
            var joins = Channel.CreateUnbounded<JoinRoomMessage>();
            var chats = Channel.CreateUnbounded<UltraChatMessage>();
            room.OnOpen += e => opened.TrySetResult(e);
            room.OnJoinRoom += e => joins.Writer.TryWrite(e);
            room.OnChatMessage += e => chats.Writer.TryWrite(e);
            // OnOpen carries the first line of the room's file as the anchor's name, so this
            // checks that the pipe and the room file are connected.
            rooms.Connect(room);
            Assert.Equal("shop/anchor" + roomId, (await opened.Task.WaitAsync(Timeout)).AnchorInfo.Name);

            room.BlackWords = "广告/spam";
            room.KeyWords = "价格";
            room.DingAllFilter = false;
            room.DingKeyFilter = true;
            room.DingValid = true;
            // The filters are set before any chat is written, so every line below is judged by
            // them.
            File.AppendAllText(roomFile, "+guest\nalice:看广告\nbob:价格多少\ncarol:你好\n");

            Assert.Equal("guest", (await joins.Reader.ReadAsync().AsTask().WaitAsync(Timeout)).FromUser.Name);
            // alice's line contains the black word 广告, so it is never raised as a chat, and bob's
            // line is the first chat to arrive. His line contains 价格, so HasKeyWords is true.
            var chat = await chats.Reader.ReadAsync().AsTask().WaitAsync(Timeout);
            Assert.Equal("bob:价格多少", chat.chatMsg.Text);
            Assert.True(chat.HasKeyWords);
            chat = await chats.Reader.ReadAsync().AsTask().WaitAsync(Timeout);
            Assert.Equal("carol:你好", chat.chatMsg.Text);
            Assert.False(chat.HasKeyWords);
            // Each record line is cut after its first space, so whatever follows it is ignored;
            // "bob:价格多少 …" becomes "bob:价格多少 ". The record keeps alice's line even though it was
            // not raised as a chat.
            Assert.Equal(new[] { "alice:看广告 ", "bob:价格多少 ", "carol:你好 " }, File.ReadAllLines(record).Select(p => p.Substring(0, p.IndexOf(' ') + 1)));
            Assert.Contains(standIn.Server.Reports, p => p.Kind == "danmu");

            rooms.Disconnect(room);
            Assert.False(room.RoomConnected);
            File.AppendAllText(roomFile, "dave:还在吗\n");
            // 700 ms spans several of the daemon's 200 ms reads of the file, so a room that was
            // still open would have sent dave's line by now.
            await Task.Delay(700);
            Assert.False(chats.Reader.TryRead(out chat));

            rooms.RemoveRoom(room);
            // Removing the room frees its index, and the next room created takes that index again.
            Assert.Equal(room.RoomIndex, rooms.CreateRoom().RoomIndex);
            File.Delete(roomFile);
            File.Delete(record);
        }

        /// <summary>
        /// DanmuWindow's GetDefaultDingAudioStream reads ding.wav from the first manifest resource,
        /// taken for a resource table.
        /// </summary>
        [Fact]
        public void TheDefaultDingSoundIsInTheProgramsFirstResourceTable()
        {
            Assert.Equal("Ecommerce.Live.Assistant.UI.g.resources", ProgramAssembly.ManifestResourceNames().First());

            using var pe = new PEReader(File.OpenRead(Path.Combine(ProgramAssembly.Folder, "Ecommerce.Live.Assistant.UI.dll")));
            var metadata = pe.GetMetadataReader();
            // The manifest resource's offset counts from the start of the assembly's resources
            // directory.
            var offset = (int)metadata.GetManifestResource(metadata.ManifestResources.First()).Offset;
            var resources = pe.GetSectionData(pe.PEHeaders.CorHeader.ResourcesDirectory.RelativeVirtualAddress).GetReader();
            resources.Offset = offset;
            // Each embedded resource starts with its length as a 4-byte integer, and the table
            // follows it.
            var table = resources.ReadBytes(resources.ReadInt32());
            using var reader = new ResourceReader(new MemoryStream(table));
            // Single fails the test if ding.wav is missing from the table or appears more than
            // once.
            var ding = reader.Cast<DictionaryEntry>().Single(p => p.Key.ToString().Contains("ding.wav"));
            Assert.IsAssignableFrom<Stream>(ding.Value);
        }
    }
}
