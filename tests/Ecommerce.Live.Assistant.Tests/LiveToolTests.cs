/*
 * Runs the Taobao and Douyin live-tool components from the app container against a real LiveTool
 * program that each test copies into a fresh temp folder. The test also writes push.txt, the
 * address the copied tool is to push, and records the exe and log paths under the component's
 * section in the work-directory storage. Statuses and stream codes published on the message bus
 * are collected into blocking queues and awaited one at a time. The expected sequence is
 * needInstall, then needOpen once the files appear, then isOpened after an Open request. A copy
 * started before the component is resolved is reported as needReopen by Taobao and as needOpen by
 * Douyin. Dispose kills any LiveTool still running from this test's copy and then deletes the
 * folder.
 */
using Autofac;
using Calabash.Common;
using Ecommerce.Live.Assistant.AppHost;
using Ecommerce.Live.Assistant.Business;
using Ecommerce.Live.Assistant.Business.Common;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;
using Taobao = Ecommerce.Live.Assistant.Business.Common.Messages.TaobaoStreamCode;
using Douyin = Ecommerce.Live.Assistant.Business.Common.Messages.DouyinStreamCode;

namespace Ecommerce.Live.Assistant.Tests
{
    /// <summary>
    /// The Taobao and Douyin stream code tabs: the components watching the streaming tools, with the
    /// stand-in tool copied to a folder of its own and named in the program folder's storage.
    /// </summary>
    public class LiveToolTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own folder and its own
        /// copy of the tool.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "live-tool-" + Guid.NewGuid().ToString("N"));
        private readonly string exePath;
        /// <summary>
        /// Each test gets its own container, which Dispose releases before the tool processes are
        /// killed.
        /// </summary>
        private readonly IContainer container = AppBuilder.Build("Calabash", "draleno");

        public LiveToolTests()
        {
            // Dispose compares this exact path with each running process's main module to find the
            // copies to kill.
            exePath = Path.Combine(folder, OperatingSystem.IsWindows() ? "LiveTool.exe" : "LiveTool");
            Directory.CreateDirectory(folder);
        }

        private void InstallTool(string pushAddress)
        {
            // The test output folder sits in a folder named after the build configuration, so a
            // base directory of bin/Release/net10.0 gives "Release".
            var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            // Climbs five levels from the test output to the repository root and takes the
            // LiveTool build for the same configuration.
            var built = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/LiveTool/bin", configuration, "net10.0");
            // Copies every file whose name starts with LiveTool, so the executable arrives
            // together with the files built beside it.
            foreach (var file in Directory.GetFiles(built, "LiveTool*"))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            // The tool reads the address it pushes from push.txt in its own folder. The tests
            // expect the component to report that address, split in two, as the stream code.
            File.WriteAllText(Path.Combine(folder, "push.txt"), pushAddress);
        }

        /// <summary>
        /// As the shipped config.ini does, the paths are relative to the program folder.
        /// </summary>
        private void Configure(string section)
        {
            var storage = container.Resolve<IWorkDirectoryStorage>();
            // GetRelativePath works from the program folder, so the component must resolve these
            // values against that folder to find the tool.
            storage.SetValue(section, LiveToolComponent.ExePathKey, Path.GetRelativePath(AppContext.BaseDirectory, exePath));
            // The component watches live.log in the tool's folder. The tests that start the tool
            // themselves also wait for this file as the sign that it is running.
            storage.SetValue(section, LiveToolComponent.LogPathKey, Path.GetRelativePath(AppContext.BaseDirectory, Path.Combine(folder, "live.log")));
        }

        /// <summary>
        /// Each call adds a new queue that receives every later message of type T at order 1.
        /// Messages published before the call are missed, so the tests subscribe before resolving a
        /// component.
        /// </summary>
        private BlockingCollection<T> Messages<T>()
        {
            var messages = new BlockingCollection<T>();
            container.Resolve<IMessageBus>().Subscre<T>(messages.Add, 1);
            return messages;
        }

        /// <summary>
        /// Messages that do not match are dropped. Each take waits up to 10 seconds, so the whole
        /// wait can run longer while non-matching messages keep arriving. Only a 10-second gap ends
        /// the loop, and then the TimeoutException carries the type's name.
        /// </summary>
        private static T Next<T>(BlockingCollection<T> messages, Func<T, bool> match)
        {
            while (messages.TryTake(out var message, TimeSpan.FromSeconds(10)))
            {
                if (match(message))
                {
                    return message;
                }
            }
            throw new TimeoutException(typeof(T).Name);
        }

        [Fact]
        public void TaobaoToolIsInstalledOpenedAndItsPushAddressIsTheStreamCode()
        {
            // Storage and subscriptions are set up before the component is resolved, because the
            // test expects the component to report its first status once it exists.
            Configure(TaobaoLiveTool.Section);
            var status = Messages<Taobao.TaobaoExeStatus>();
            var codes = Messages<Taobao.StreamCode>();
            container.Resolve<TaobaoLiveTool>();

            // The first status must be needInstall, since nothing has been copied into the folder
            // yet.
            Assert.Equal(ExeStatus.needInstall, Next(status, s => true).exeStatus);
            InstallTool("rtmp://push.example/live/key-1?auth=9");
            // The status moves to needOpen without any request, once the files are in place. The
            // match skips any repeated needInstall.
            Next(status, s => s.exeStatus == ExeStatus.needOpen);

            container.Resolve<IMessageBus>().Publish(new Taobao.OpenOrDownLoad() { exeOperation = ExeOperation.Open });
            Next(status, s => s.exeStatus == ExeStatus.isOpened);
            // An address ending in /live/key-1?auth=9 is expected to split at its last slash:
            // LiveUrl gets everything before the slash, and LiveCode gets the rest, query string
            // included.
            var code = Next(codes, c => true);
            Assert.True(code.IsSuccess);
            Assert.Equal("rtmp://push.example/live", code.LiveUrl);
            Assert.Equal("key-1?auth=9", code.LiveCode);
        }

        [Fact]
        public void TaobaoToolStartedElsewhereIsReopenedAndAnEarlierRunsAddressIsNoCode()
        {
            // This copy is started by the test, not by the component, before the component is
            // resolved. It logs the address from push.txt.
            InstallTool("rtmp://push.example/live/old");
            var elsewhere = Process.Start(exePath);
            // live.log appears only once the tool runs, so the test waits up to 5 seconds for it
            // before going on.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(folder, "live.log")), 5000));
            Configure(TaobaoLiveTool.Section);
            var status = Messages<Taobao.TaobaoExeStatus>();
            var codes = Messages<Taobao.StreamCode>();
            container.Resolve<TaobaoLiveTool>();
            // The Taobao component offers a reopen for a copy it did not start itself.
            Next(status, s => s.exeStatus == ExeStatus.needReopen);

            // The restarted tool has no address to push, so it logs none.
            File.Delete(Path.Combine(folder, "push.txt"));
            container.Resolve<IMessageBus>().Publish(new Taobao.OpenOrDownLoad() { exeOperation = ExeOperation.ReOpen });
            Next(status, s => s.exeStatus == ExeStatus.isOpened);
            // Reopening ended the copy the test started.
            Assert.True(elsewhere.HasExited);
            // Two more statuses must arrive, each within 10 seconds, and both must still be
            // isOpened, so the status keeps being reported after opening.
            Assert.Equal(ExeStatus.isOpened, Next(status, s => true).exeStatus);
            Assert.Equal(ExeStatus.isOpened, Next(status, s => true).exeStatus);
            // No stream code may come from the address the earlier run logged, and the restarted
            // run logs none.
            Assert.Empty(codes);
        }

        [Fact]
        public void DouyinToolStartedElsewhereIsOpenedAnewAndItsPushAddressIsTheStreamCode()
        {
            InstallTool("rtmp://push.example/third/dy-old");
            var elsewhere = Process.Start(exePath);
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(folder, "live.log")), 5000));
            Configure(DouyinLiveTool.Section);
            var status = Messages<Douyin.DouyinExeStatus>();
            var codes = Messages<Douyin.StreamCode>();
            container.Resolve<DouyinLiveTool>();
            // Unlike Taobao, the Douyin component reports needOpen for a copy it did not start.
            Assert.Equal(ExeStatus.needOpen, Next(status, s => true).exeStatus);

            // A new address is written before opening, so a code ending in dy-2 can only come from
            // the new run and not from the earlier copy's log.
            File.WriteAllText(Path.Combine(folder, "push.txt"), "rtmp://push.example/third/dy-2");
            container.Resolve<IMessageBus>().Publish(new Douyin.OpenOrDownLoad() { exeOperation = ExeOperation.Open });
            Next(status, s => s.exeStatus == ExeStatus.isOpened);
            // Opening anew ended the copy the test started.
            Assert.True(elsewhere.HasExited);
            var code = Next(codes, c => true);
            Assert.True(code.IsSuccess);
            Assert.Equal("rtmp://push.example/third", code.LiveUrl);
            Assert.Equal("dy-2", code.LiveCode);
        }

        public void Dispose()
        {
            container.Dispose();
            // Only processes whose executable is this test's copy are killed, so no process keeps
            // files open when the folder is deleted.
            foreach (var process in Process.GetProcessesByName("LiveTool").Where(p => p.MainModule?.FileName == exePath))
            {
                process.Kill();
                // Waits up to 5 seconds for each killed process to exit before the folder is
                // removed.
                process.WaitForExit(5000);
            }
            Directory.Delete(folder, true);
        }
    }
}
