using Calabash.Platform.Model;
using Calabash.Protocol;
using Calabash.Protocol.Common;
using Calabash.Protocol.Daemon;
using Calabash.Transport.Client;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Ecommerce.Live.Assistant.Tests
{
    public class NamePipeClientTests
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);

        [Fact]
        public async Task ClientDispatchesServerLinesAndSendsRequestsAsLines()
        {
            var pipeName = "Calabash.Tests." + Guid.NewGuid().ToString("N");
            using var server = new NamedPipeServerStream(pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            var welcomed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var danmu = new TaskCompletionSource<List<DanmuMessage>>(TaskCreationOptions.RunContinuationsAsynchronously);

            var client = ClientHelper.GetNamePipeClient<IDaemonReqMessage, IDaemonRespMessage>(pipeName);
            client.AddCommonHandler((WelcomeResp x) => welcomed.TrySetResult(true));
            client.AddHandler((DanmuResp x) => danmu.TrySetResult(x.items.Select(p => p.data).ToList()));

            var accepted = server.WaitForConnectionAsync();
            client.Connect();
            await accepted.WaitAsync(Timeout);
            var writer = new StreamWriter(server, new UTF8Encoding(false)) { AutoFlush = true };
            var reader = new StreamReader(server, new UTF8Encoding(false));

            await writer.WriteLineAsync(MessageSerializer.ToLine(new WelcomeResp()));
            await writer.WriteLineAsync(MessageSerializer.ToLine(new DanmuResp
            {
                items = new List<DanmuItem>
                {
                    new DanmuItem { data = new ChatMessage { FromUser = new UserInfo { Name = "viewer" }, Text = "viewer:你好" } },
                    new DanmuItem { data = new JoinRoomMessage { FromUser = new UserInfo { Name = "guest" } } }
                }
            }));

            Assert.True(await welcomed.Task.WaitAsync(Timeout));
            var items = await danmu.Task.WaitAsync(Timeout);
            var chat = Assert.IsType<ChatMessage>(items[0]);
            Assert.Equal("viewer:你好", chat.Text);
            Assert.Equal("guest", Assert.IsType<JoinRoomMessage>(items[1]).FromUser.Name);

            client.SendMessage(new SelectRoomReq { platformId = "taobao", roomId = "1001" });
            var request = Assert.IsType<SelectRoomReq>(MessageSerializer.FromLine(await reader.ReadLineAsync().WaitAsync(Timeout)));
            Assert.Equal("taobao", request.platformId);
            Assert.Equal("1001", request.roomId);

            client.Close();
            Assert.Null(await reader.ReadLineAsync().WaitAsync(Timeout));
        }
    }
}
