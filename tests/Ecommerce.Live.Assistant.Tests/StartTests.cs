using Autofac;
using Calabash.Common;
using Calabash.Common.NetworkDTO;
using Ecommerce.Live.Assistant.AppHost;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Business.Common.Messages;
using Ecommerce.Live.Assistant.Common;
using Ecommerce.Live.Assistant.WebApi;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Ecommerce.Live.Assistant.Tests
{
    /// <summary>
    /// Job 1's parts that run here, job 14's labels from the info config and job 15's web API.
    /// </summary>
    [Collection("HttpClient.DefaultProxy")]
    public class StartTests
    {
        /// <summary>
        /// Registered beside the program's components to see which of its methods the manager calls.
        /// </summary>
        private sealed class RecordingComponent : IComponent
        {
            internal int ShutDowns;

            public string Name => "recording";
            public int StartupOrder => 3;
            public event StartupErrorHandler OnStartupError;
            public event StartupMessageHandler OnStartupMessage;

            public void Startup()
            {
            }

            public void ShutDown()
            {
                Interlocked.Increment(ref ShutDowns);
            }
        }

        [Fact]
        public async Task AComponentErrorNamesTheComponentAndStopsTheStart()
        {
            AppBuilder.Build("Calabash", "draleno").Dispose();
            var builder = new ContainerBuilder();
            builder.Setup();
            var recording = new RecordingComponent();
            builder.RegisterInstance(recording).As<IComponent>();
            using var container = builder.Build();

            var bus = container.Resolve<IMessageBus>();
            var error = new TaskCompletionSource<ComponetInitializeError>();
            var completed = false;
            bus.Subscre<ComponetInitializeError>(e => error.TrySetResult(e), 1);
            bus.Subscre<ComponetInitializeCompleted>(e => completed = true, 1);
            var manager = container.Resolve<IComponentManger>();
            var progress = new ConcurrentQueue<(int Total, int Completed)>();
            var messages = new ConcurrentQueue<string>();
            manager.OnProgress += (total, done) => progress.Enqueue((total, done));
            manager.OnMessage += messages.Enqueue;

            manager.Initialize();

            // No daemon.exe beside the program: the daemon component cannot start.
            Assert.Equal("星河弹幕协议组件", (await error.Task.WaitAsync(TimeSpan.FromSeconds(10))).ComponentName);
            Assert.Equal((3, 0), progress.First());
            Assert.Contains("正在启动弹幕协议服,请耐心等待...", messages);
            await Task.Delay(500);
            Assert.False(completed);

            manager.ShutDown();
            Assert.Equal(0, recording.ShutDowns);
        }

        [Fact]
        public void TheUsageReportReachesTheServer()
        {
            using var standIn = new StandInServer();
            using var container = AppBuilder.Build("Calabash", "draleno");

            container.Resolve<IReportService>().SendAppUsedInfo(new AppUsedData { timeLength = TimeSpan.FromMinutes(90), endTime = DateTime.Now });

            var report = Assert.Single(standIn.Server.Reports);
            Assert.Equal("appused", report.Kind);
            Assert.Equal("01:30:00", JObject.Parse(report.Body).Value<string>("timeLength"));
        }

        [Fact]
        public void InfoConfigTakesTheServersAddresses()
        {
            using var standIn = new StandInServer();
            using var container = AppBuilder.Build("Calabash", "draleno");
            standIn.Server.QQ = "20002";

            var info = container.Resolve<InfoConfig>();
            info.UpdateInfo();

            Assert.Equal("20002", info.QQ);
            Assert.Equal(standIn.Server.QQLink, info.QQLink);
            Assert.Equal(standIn.Server.HelpUrl, info.HelpUrl);
            Assert.Equal(standIn.Server.AboutUsUrl, info.AboutUsUrl);
        }

        [Fact]
        public async Task WebApiAnswersTheTenWords()
        {
            var app = WebApiHost.Start("http://127.0.0.1:0");
            try
            {
                using var client = new HttpClient(new HttpClientHandler { UseProxy = false });
                var words = JArray.Parse(await client.GetStringAsync(app.Urls.First() + "/api/test"));
                Assert.Equal(10, words.Count);
                Assert.Equal("Freezing", words.First().Value<string>());
                Assert.Equal("Scorching", words.Last().Value<string>());
            }
            finally
            {
                await app.StopAsync();
            }
        }
    }
}
