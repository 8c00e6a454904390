/*
 * Each test starts the program's own components through Autofac and the component manager, with a
 * recording component added, and then checks the start, the shut-down, the usage report, the info
 * config and the web API. Start builds the container and subscribes to the bus's error and
 * completed messages before Initialize runs, so neither outcome can be missed. The tests then
 * await those task sources with timeouts. The class shares a collection with every other test that
 * replaces HttpClient.DefaultProxy, and xUnit runs a collection's tests one at a time, so no two
 * of them swap the proxy at once.
 */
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
    /// The start's parts that run here, the main window's labels from the info config, and the web API.
    /// </summary>
    [Collection("HttpClient.DefaultProxy")]
    public class StartTests
    {
        /// <summary>
        /// Registered beside the program's components to see which of its methods the manager calls;
        /// when it fails, its start reports an error, or throws one; its shut-down may throw.
        /// </summary>
        private sealed class RecordingComponent : IComponent
        {
            /// <summary>
            /// Counted with Interlocked.Increment because the manager may call ShutDown on a thread
            /// other than the test's.
            /// </summary>
            internal int ShutDowns;
            internal bool Fails;
            internal bool Throws;
            internal bool ShutDownThrows;

            public string Name => "recording";
            /// <summary>
            /// A third place in the order, after the browser and the daemon, matches the total of 3
            /// that the first progress report is expected to give.
            /// </summary>
            public int StartupOrder => 3;
            public event StartupErrorHandler OnStartupError;
            public event StartupMessageHandler OnStartupMessage;

            public void Startup()
            {
                if (Fails)
                {
                    // The error is reported through the event, and the method still returns
                    // normally; this is the non-throwing failure case.
                    OnStartupError?.Invoke(this, new Exception("broken"));
                }
                if (Throws)
                {
                    throw new Exception("broken");
                }
            }

            public void ShutDown()
            {
                Interlocked.Increment(ref ShutDowns);
                if (ShutDownThrows)
                {
                    throw new Exception("broken");
                }
            }
        }

        /// <summary>
        /// The program's components with the recording one, started; the first progress and the
        /// messages are recorded, the start's outcome published on the bus.
        /// </summary>
        private static (IContainer Container, IComponentManger Manager, Task<ComponetInitializeError> Error, Task<bool> Completed, ConcurrentQueue<(int Total, int Completed)> Progress, ConcurrentQueue<string> Messages) Start(RecordingComponent recording)
        {
            // The app's container is built and disposed at once, so the test keeps only what
            // building it leaves behind and then builds its own container through Setup.
            AppBuilder.Build("Calabash", "draleno").Dispose();
            var builder = new ContainerBuilder();
            builder.Setup();
            builder.RegisterInstance(recording).As<IComponent>();
            var container = builder.Build();

            var bus = container.Resolve<IMessageBus>();
            var error = new TaskCompletionSource<ComponetInitializeError>();
            var completed = new TaskCompletionSource<bool>();
            // The task sources are completed with TrySetResult, so a second message of the same
            // kind does nothing instead of throwing.
            bus.Subscre<ComponetInitializeError>(e => error.TrySetResult(e), 1);
            bus.Subscre<ComponetInitializeCompleted>(e => completed.TrySetResult(true), 1);
            var manager = container.Resolve<IComponentManger>();
            var progress = new ConcurrentQueue<(int Total, int Completed)>();
            var messages = new ConcurrentQueue<string>();
            // Every (total, done) pair is queued in order, so the first entry is the report made
            // before any component has finished.
            manager.OnProgress += (total, done) => progress.Enqueue((total, done));
            manager.OnMessage += messages.Enqueue;

            // Initialize is called last, once the subscriptions and the handlers are in place.
            manager.Initialize();
            return (container, manager, error.Task, completed.Task, progress, messages);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task TheComponentsStartCompleteAndShutDown(bool shutDownThrows)
        {
            var recording = new RecordingComponent { ShutDownThrows = shutDownThrows };
            var start = Start(recording);
            using var container = start.Container;

            // The browser, the daemon (daemon.exe beside the tests) and the recording component.
            Assert.True(await start.Completed.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.False(start.Error.IsCompleted);
            // Three components in total and none done yet.
            Assert.Equal((3, 0), start.Progress.First());
            Assert.Contains("正在启动弹幕协议服,请耐心等待...", start.Messages);

            start.Manager.ShutDown();
            // Exactly one call in both cases, so a component whose ShutDown throws still gets
            // called, and the manager's ShutDown does not pass that exception on to the test.
            Assert.Equal(1, recording.ShutDowns);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public async Task AComponentErrorNamesTheComponentAndStopsTheStart(bool throws)
        {
            var recording = new RecordingComponent { Fails = !throws, Throws = throws };
            var start = Start(recording);
            using var container = start.Container;

            Assert.Equal("recording", (await start.Error.WaitAsync(TimeSpan.FromSeconds(10))).ComponentName);
            // The half second gives a completion message that would wrongly follow the error time
            // to arrive before the check.
            await Task.Delay(500);
            Assert.False(start.Completed.IsCompleted);

            start.Manager.ShutDown();
            // The component whose start failed is never shut down.
            Assert.Equal(0, recording.ShutDowns);
        }

        [Fact]
        public void TheUsageReportReachesTheServer()
        {
            using var standIn = new StandInServer();
            using var container = AppBuilder.Build("Calabash", "draleno");

            // A TimeSpan of 90 minutes is written in its standard form, "01:30:00", which the
            // server records as the body's timeLength.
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
            // The value is set after the container is built but before UpdateInfo, so it can only
            // reach InfoConfig by being fetched from the server at that call.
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
                // UseProxy = false sends the request straight to the host and not through
                // HttpClient.DefaultProxy, which the other tests in this collection redirect.
                using var client = new HttpClient(new HttpClientHandler { UseProxy = false });
                var words = JArray.Parse(await client.GetStringAsync(app.Urls.First() + "/api/test"));
                Assert.Equal(10, words.Count);
                Assert.Equal("Freezing", words.First().Value<string>());
                Assert.Equal("Scorching", words.Last().Value<string>());
            }
            finally
            {
                // The host is stopped in finally, so a failed assertion does not leave it
                // listening.
                await app.StopAsync();
            }
        }
    }
}
