/*
 * Tests the Taobao replay download against a local ASP.NET app and ffmpeg. Each test makes a
 * 10-second MPEG-TS clip and serves it with a live page, the live-detail answer naming the replay,
 * the stream itself, and a slow "drip" copy. Browse loads a live page in a browser wired with the
 * replay live manager's web handler and returns the first non-empty ReplayUrl published on the
 * bus. Download sets the folder and file name, starts, and gathers DownloadMessage items until one
 * is not Progress. The cancel test instead publishes the URL itself and checks that the server
 * sees the request aborted and that no messages follow.
 */
using Autofac;
using Calabash.Common;
using Ecommerce.Live.Assistant.AppHost;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Business.Common.Messages;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xilium.CefGlue;
using Xunit;

namespace Ecommerce.Live.Assistant.Tests
{
    /// <summary>
    /// Replay download: a live page on 127.0.0.1 whose live-detail answer names the replay, a short stream
    /// made with ffmpeg, and the replay service that saves it with ffmpeg.
    /// </summary>
    [Collection("HttpClient.DefaultProxy")]
    public sealed class ReplayTests : IDisposable
    {
        /// <summary>
        /// A new temp folder with the "replay" prefix is made for each test. It holds both the
        /// source clip and the saved files.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("replay").FullName;
        private readonly WebApplication live;
        private readonly IContainer container = AppBuilder.Build("Calabash", "draleno");
        /// <summary>
        /// This queue receives every DownloadMessage through the subscription made at the end of
        /// the constructor.
        /// </summary>
        private readonly BlockingCollection<DownloadMessage> messages = new BlockingCollection<DownloadMessage>();
        private readonly TaskCompletionSource<bool> dripStarted = new TaskCompletionSource<bool>();
        private readonly TaskCompletionSource<bool> dripAborted = new TaskCompletionSource<bool>();

        public ReplayTests()
        {
            var stream = Path.Combine(folder, "live.ts");
            // Makes a 10-second 160x120 test pattern at 10 frames per second as MPEG-4 in MPEG-TS.
            // -nostdin keeps ffmpeg from reading input, and ffmpeg must be on the PATH.
            var ffmpeg = Process.Start("ffmpeg", new[] { "-nostdin", "-v", "error", "-f", "lavfi", "-i", "testsrc=duration=10:size=160x120:rate=10", "-c:v", "mpeg4", "-f", "mpegts", stream });
            ffmpeg.WaitForExit();
            var bytes = File.ReadAllBytes(stream);

            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            live = builder.Build();
            // Port 0 lets the system choose, and Address reads the real port after the app starts.
            live.Urls.Add("http://127.0.0.1:0");
            // The page's script tag makes the browser request the live-detail path with the same
            // answer, which the replay handler is expected to read.
            live.MapGet("/live/{answer}", (string answer) => Results.Content(
                "<html><body><script src=\"/h5/mtop.mediaplatform.live.livedetail/1.0/" + answer + "\"></script></body></html>", "text/html"));
            // The answer names the stream of the page: plain JSON or JSONP-wrapped.
            live.MapGet("/h5/mtop.mediaplatform.live.livedetail/1.0/{answer}", (string answer) =>
            {
                // The answer splits at '-', and its second part names the file: "jsonp-stream.ts"
                // makes the replay URL Address + "/stream.ts".
                var json = "{\"api\":\"mtop.mediaplatform.live.livedetail\",\"data\":{\"replayUrl\":\"" + Address + "/" + answer.Split('-')[1] + "\"}}";
                // Answers that start with "jsonp" come wrapped in an mtopjsonp1 call, and the
                // others come as plain JSON.
                return Results.Content(answer.StartsWith("jsonp") ? "mtopjsonp1(" + json + ")" : json, "application/json");
            });
            live.MapGet("/stream.ts", () => Results.Bytes(bytes, "video/mp2t"));
            // Sends the clip in 4096-byte chunks 100 ms apart, flushing each one, so a download is
            // still running when it is cancelled.
            live.MapGet("/drip.ts", async (HttpContext context) =>
            {
                try
                {
                    foreach (var chunk in bytes.Chunk(4096))
                    {
                        await context.Response.Body.WriteAsync(chunk, context.RequestAborted);
                        await context.Response.Body.FlushAsync(context.RequestAborted);
                        dripStarted.TrySetResult(true);
                        await Task.Delay(100, context.RequestAborted);
                    }
                }
                catch (OperationCanceledException)
                {
                }
                // The result is true only if the client aborted the request. If every chunk was
                // sent, it is false and the cancel test fails.
                dripAborted.TrySetResult(context.RequestAborted.IsCancellationRequested);
            });
            // Blocks until the app is listening, so Address is known.
            live.StartAsync().Wait();
            container.Resolve<IMessageBus>().Subscre<DownloadMessage>(messages.Add, 1);
        }

        private string Address => live.Urls.First();

        /// <summary>
        /// Browses the live page in a browser wired as the replay tab wires its own.
        /// </summary>
        private async Task<string> Browse(string page)
        {
            var replayUrl = new TaskCompletionSource<string>();
            // Each call adds a subscription at order 9999 that ignores empty URLs, so only the
            // first real replay URL completes the task.
            container.Resolve<IMessageBus>().Subscre<ReplayUrl>(e => { if (e.Url != string.Empty) replayUrl.TrySetResult(e.Url); }, 9999);
            var client = new ChromiumWebClient();
            client.SetCefRequestHandler(container.Resolve<ITaobaoReplay>().GetLiveManager().GetWebHandler() as CefRequestHandler);
            CefBrowserHost.CreateBrowser(CefWindowInfo.Create(), client, new CefBrowserSettings(), Address + page);
            return await replayUrl.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        private List<DownloadMessage> Download(string name)
        {
            var replay = container.Resolve<ITaobaoReplay>();
            replay.SetSavedFilePath(folder);
            replay.SetSavedFileName(name);
            replay.DownloadStart();
            var received = new List<DownloadMessage>();
            do
            {
                // Each message may take up to 20 seconds. The loop stops at the first Complete or
                // Error.
                Assert.True(messages.TryTake(out var message, TimeSpan.FromSeconds(20)));
                received.Add(message);
            }
            while (received.Last().Type == DownloadMessageType.Progress);
            return received;
        }

        [Fact]
        public async Task TheCapturedReplayIsSavedIntoTheChosenFile()
        {
            // The JSONP answer must still yield the stream's URL.
            Assert.Equal(Address + "/stream.ts", await Browse("/live/jsonp-stream.ts"));
            var received = Download("replay.mp4");

            Assert.Equal(DownloadMessageType.Complete, received.Last().Type);
            var progress = received.First().ProgressInfo;
            Assert.Equal(DownloadMessageType.Progress, received.First().Type);
            // The first message must be progress with downloading set and a positive speed.
            Assert.True(progress.IsDownloading && progress.Speed > 0);
            Assert.True(new FileInfo(Path.Combine(folder, "replay.mp4")).Length > 0);
        }

        [Fact]
        public async Task ABadAddressEndsInError()
        {
            // The plain-JSON answer names missing.ts, which the app has no route for, so ffmpeg's
            // request gets a 404.
            Assert.Equal(Address + "/missing.ts", await Browse("/live/plain-missing.ts"));
            var received = Download("missing.mp4");

            Assert.Equal(DownloadMessageType.Error, received.Last().Type);
            Assert.Contains("404", received.Last().ErrorInfo);
        }

        [Fact]
        public async Task CancelStopsTheDownload()
        {
            var replay = container.Resolve<ITaobaoReplay>();
            // Publishing the URL synchronously gives the replay service its address before
            // DownloadStart, without a browser.
            container.Resolve<IMessageBus>().Publish(new ReplayUrl(Address + "/drip.ts"), syncExecution: true);
            replay.SetSavedFilePath(folder);
            replay.SetSavedFileName("cancelled.mp4");
            replay.DownloadStart();
            // Download progress must start only after the first chunk has gone out.
            await dripStarted.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(messages.TryTake(out var first, TimeSpan.FromSeconds(20)));
            Assert.Equal(DownloadMessageType.Progress, first.Type);

            replay.DownloadCancel();
            // Drains what arrived before the cancel, so only messages sent after it are counted
            // below.
            while (messages.TryTake(out _))
            {
            }
            // Cancelling must close the connection within 5 seconds.
            Assert.True(await dripAborted.Task.WaitAsync(TimeSpan.FromSeconds(5)));
            await Task.Delay(300);
            // After 300 ms more, no further download message may arrive.
            Assert.Empty(messages);
        }

        public void Dispose()
        {
            // The web app is stopped before the folder is deleted, since its clip file sits in the
            // folder.
            live.DisposeAsync().AsTask().Wait();
            container.Dispose();
            Directory.Delete(folder, true);
        }
    }
}
