using Autofac;
using Calabash.Common;
using Ecommerce.Live.Assistant.AppHost;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Business.Common.Messages;
using Ecommerce.Live.Assistant.Common;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Ecommerce.Live.Assistant.Tests
{
    /// <summary>
    /// The update and the notice, as the app starts them once its components are ready.
    /// </summary>
    [Collection("HttpClient.DefaultProxy")]
    public class UpdateTests
    {
        [Fact]
        public async Task ANewerVersionOpensTheUpdateAndDownloadsItsInstaller()
        {
            using var standIn = new StandInServer();
            using var container = AppBuilder.Build("Calabash", "draleno");
            var bus = container.Resolve<IMessageBus>();
            var installer = new byte[600_000];
            // The fixed seed makes the 600,000 installer bytes the same on every run.
            new Random(4).NextBytes(installer);
            // With 1.0.0 as the second version, IgnorableMsg is expected before NeedUpdate; when
            // both versions are 99.0.0, as in the next test, NeedUpdate comes alone.
            standIn.Server.PublishRelease("99.0.0", "1.0.0", installer);
            var announced = new ConcurrentQueue<string>();
            var progress = new ConcurrentQueue<int>();
            var downloaded = new TaskCompletionSource<bool>();
            bus.Subscre<IgnorableMsg>(e => announced.Enqueue("ignorable"), 1);
            bus.Subscre<NeedUpdate>(e => announced.Enqueue("update"), 1);
            // The download counts as finished only when progress reaches 100; any lower value is
            // just queued.
            bus.Subscre<DownloadProgress>(e => { progress.Enqueue(e.progress); if (e.progress == 100) downloaded.TrySetResult(true); }, 1);

            container.Resolve<IUpdateService>().Start();
            await downloaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(new[] { "ignorable", "update" }, announced);
            // Comparing the progress values with a sorted copy requires that they never fall: 10,
            // 40, 100 passes, and 40, 10, 100 fails.
            Assert.Equal(progress.OrderBy(p => p), progress);
            // The installer must be saved byte for byte under the app-data path in
            // update/setup.exe.
            var path = Path.Combine(container.Resolve<IAppConfigure>().ApplicationDataPath, "update", "setup.exe");
            Assert.Equal(installer, File.ReadAllBytes(path));
        }

        [Fact]
        public async Task AnUpdateBelowTheLowestAcceptedVersionCannotBeSkippedAndNoNewerVersionGivesNothing()
        {
            using var standIn = new StandInServer();
            using var container = AppBuilder.Build("Calabash", "draleno");
            var bus = container.Resolve<IMessageBus>();
            var announced = new ConcurrentQueue<string>();
            var needUpdate = new TaskCompletionSource<bool>();
            bus.Subscre<IgnorableMsg>(e => announced.Enqueue("ignorable"), 1);
            bus.Subscre<NeedUpdate>(e => { announced.Enqueue("update"); needUpdate.TrySetResult(true); }, 1);
            var updateService = container.Resolve<IUpdateService>();

            standIn.Server.PublishRelease("99.0.0", "99.0.0", new byte[10]);
            updateService.Start();
            await needUpdate.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal(new[] { "update" }, announced);

            // No newer version is published this time, so a second Start must add nothing, and the
            // half-second delay gives any stray message time to arrive.
            standIn.Server.PublishRelease("1.0.0", "1.0.0", new byte[10]);
            updateService.Start();
            await Task.Delay(500);
            Assert.Equal(new[] { "update" }, announced);
        }

        [Fact]
        public async Task ANoticeOpensItsAddress()
        {
            using var standIn = new StandInServer();
            using var container = AppBuilder.Build("Calabash", "draleno");
            var notice = new TaskCompletionSource<string>();
            container.Resolve<IMessageBus>().Subscre<NotifyMessage>(e => notice.TrySetResult(e.Url), 1);
            // The address is set before Start, so the notice the service fetches carries it, and
            // the test expects that exact URL in the NotifyMessage.
            standIn.Server.NoticeUrl = "http://assistant-help.example/notice/7";

            container.Resolve<INotifyService>().Start();
            Assert.Equal("http://assistant-help.example/notice/7", await notice.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        }
    }
}
