/*
 * Checks the server for a newer version once for each Start call, on a pool thread, and compares
 * it with the version of this assembly. When the server's version is newer, IgnorableMsg is
 * published if this version meets minVersion, then NeedUpdate. The installer is then streamed into
 * the update folder under the application data path, with whole-number DownloadProgress
 * percentages and a final 100. Stop cancels the download through the shared token, and Install
 * runs the saved file. Every failure is logged.
 */
using Calabash.Common;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Ecommerce.Live.Assistant.Business
{
    /// <summary>
    /// Asks the server for the latest version; a newer one opens the update window (NeedUpdate)
    /// while its installer downloads, with its progress as DownloadProgress.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    class UpdateService : IUpdateService
    {
        private const string updateUrl = "http://assistant.example/api/update";

        private readonly INetworkService networkService;
        private readonly IMessageBus messageBus;
        private readonly IAppConfigure appConfigure;
        private readonly ILogger logger;

        /// <summary>
        /// A single token source serves the whole life of this instance. Once Stop has cancelled
        /// it, it stays cancelled.
        /// </summary>
        private CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// This is set only after a newer version has been found, so it stays null until then.
        /// </summary>
        private string installerPath;

        public UpdateService(INetworkService networkService, IMessageBus messageBus, IAppConfigure appConfigure, ILoggerProvider loggerProvider)
        {
            this.networkService = networkService;
            this.messageBus = messageBus;
            this.appConfigure = appConfigure;
            logger = loggerProvider.GetLogger("UpdateService");
        }

        public void Start()
        {
            // Start returns at once, and the async check runs on the thread pool.
            Task.Run(CheckAndDownload);
        }

        /// <summary>
        /// The update may be skipped while this version is at least the lowest one the server still
        /// accepts.
        /// </summary>
        private async Task CheckAndDownload()
        {
            try
            {
                var update = JObject.Parse(networkService.Get(updateUrl));
                var latest = update.Value<string>("version");
                var current = typeof(UpdateService).Assembly.GetName().Version;
                if (latest == null || Version.Parse(latest) <= current)
                {
                    return;
                }
                // If minVersion is absent, Version.Parse throws. The failure is then logged before
                // any message has been published.
                if (current >= Version.Parse(update.Value<string>("minVersion")))
                {
                    // Published synchronously, so subscribers learn that the update can be skipped
                    // before NeedUpdate is published.
                    messageBus.Publish(new IgnorableMsg(), syncExecution: true);
                }
                messageBus.Publish(new NeedUpdate());

                var url = update.Value<string>("url");
                // The installer keeps the file name from the url's path, without any query. For
                // example, .../files/setup.exe?x=1 is saved as update\setup.exe.
                installerPath = Path.Combine(appConfigure.ApplicationDataPath, "update", Path.GetFileName(new Uri(url).LocalPath));
                Directory.CreateDirectory(Path.GetDirectoryName(installerPath));
                using var client = new HttpClient();
                // ResponseHeadersRead returns as soon as the headers arrive, so the body is read
                // in chunks below instead of being buffered whole.
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellation.Token);
                response.EnsureSuccessStatusCode();
                // When the answer has no Content-Length, length is 0. No percentage is then
                // published until the final 100.
                var length = response.Content.Headers.ContentLength ?? 0;
                using var source = await response.Content.ReadAsStreamAsync(cancellation.Token);
                using (var file = File.Create(installerPath))
                {
                    var buffer = new byte[81920];
                    long received = 0;
                    int read, progress = -1;
                    while ((read = await source.ReadAsync(buffer, cancellation.Token)) > 0)
                    {
                        await file.WriteAsync(buffer.AsMemory(0, read), cancellation.Token);
                        received += read;
                        // The check received < length keeps the division away from a zero length
                        // and saves 100 for after the file is closed. A percentage is published
                        // only when its whole-number value changes. For example, with a length of
                        // 200000 and full 81920-byte reads, the first read gives 40, the second
                        // gives 81, and the third reaches the length and publishes nothing.
                        if (received < length && received * 100 / length != progress)
                        {
                            progress = (int)(received * 100 / length);
                            messageBus.Publish(new DownloadProgress { progress = progress }, syncExecution: true);
                        }
                    }
                }
                // 100 only once the installer is closed, ready to run.
                messageBus.Publish(new DownloadProgress { progress = 100 }, syncExecution: true);
            }
            catch (Exception e)
            {
                logger.Error("升级失败：" + e.Message);
            }
        }

        /// <summary>
        /// Hands the file at installerPath to the shell, which opens it as the user would by
        /// double-clicking it.
        /// </summary>
        public void Install()
        {
            Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
        }

        public void Stop()
        {
            // Pending reads and writes then throw OperationCanceledException. The catch in
            // CheckAndDownload logs it like any other failure.
            cancellation.Cancel();
        }
    }
}
