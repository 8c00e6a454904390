using Calabash.Common;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Business.Common.Messages;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Ecommerce.Live.Assistant.Business
{
    /// <summary>
    /// Saves the replay whose address the replay browser captured last: ffmpeg copies it into the
    /// chosen file, and its bitrate= and size= become the progress's speed (Kbps) and size (Kb).
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    class TaobaoReplay : ITaobaoReplay, ILiveManager
    {
        private static readonly Regex sizePattern = new Regex(@"size=\s*(\d+(?:\.\d+)?)\s*(?:k|Ki)B");
        private static readonly Regex bitratePattern = new Regex(@"bitrate=\s*(\d+(?:\.\d+)?)kbits/s");

        private readonly ICalabashServiceProvider serviceProvider;
        private readonly IMessageBus messageBus;

        private string replayUrl;
        private string savedFilePath;
        private string savedFileName;
        private Process downloading;

        public TaobaoReplay(ICalabashServiceProvider serviceProvider, IMessageBus messageBus)
        {
            this.serviceProvider = serviceProvider;
            this.messageBus = messageBus;

            messageBus.Subscre<ReplayUrl>(e => replayUrl = e.Url, 1);
        }

        public void SetSavedFilePath(string path)
        {
            savedFilePath = path;
        }

        public void SetSavedFileName(string name)
        {
            savedFileName = name;
        }

        public void DownloadStart()
        {
            var url = replayUrl;
            var path = savedFilePath;
            var name = savedFileName;
            Task.Run(() => Download(url, path, name));
        }

        /// <summary>
        /// A cancelled download ends without a further message.
        /// </summary>
        private void Download(string url, string path, string name)
        {
            try
            {
                // ffmpeg.exe ships beside the program; elsewhere the one on PATH is used.
                var ffmpegPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg.exe");
                var startInfo = new ProcessStartInfo(File.Exists(ffmpegPath) ? ffmpegPath : "ffmpeg")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true
                };
                foreach (var argument in new[] { "-nostdin", "-y", "-i", url, "-c", "copy", Path.Combine(path, name) })
                {
                    startInfo.ArgumentList.Add(argument);
                }
                using var ffmpeg = Process.Start(startInfo);
                downloading = ffmpeg;
                string line, lastLine = null;
                while ((line = ffmpeg.StandardError.ReadLine()) != null)
                {
                    lastLine = line.Length > 0 ? line : lastLine;
                    var size = sizePattern.Match(line);
                    // ffmpeg ends its progress lines with \r, so the last one is read only when it
                    // ends, which may be after a cancel.
                    if (size.Success && downloading == ffmpeg)
                    {
                        var bitrate = bitratePattern.Match(line);
                        double? speed = bitrate.Success ? double.Parse(bitrate.Groups[1].Value, CultureInfo.InvariantCulture) : null;
                        var progress = new ProgressInfo(true, speed, double.Parse(size.Groups[1].Value, CultureInfo.InvariantCulture));
                        messageBus.Publish(new DownloadMessage(DownloadMessageType.Progress, progress), syncExecution: true);
                    }
                }
                ffmpeg.WaitForExit();
                if (Interlocked.CompareExchange(ref downloading, null, ffmpeg) != ffmpeg)
                {
                    return;
                }
                messageBus.Publish(ffmpeg.ExitCode == 0
                    ? new DownloadMessage(DownloadMessageType.Complete)
                    : new DownloadMessage(DownloadMessageType.Error, errorInfo: lastLine), syncExecution: true);
            }
            catch (Exception e)
            {
                messageBus.Publish(new DownloadMessage(DownloadMessageType.Error, errorInfo: e.Message), syncExecution: true);
            }
        }

        public void DownloadCancel()
        {
            Interlocked.Exchange(ref downloading, null)?.Kill();
        }

        /// <summary>
        /// Before any download there is no folder to open.
        /// </summary>
        public void OpenSavedFilePath()
        {
            if (savedFilePath == null)
            {
                return;
            }
            Process.Start(new ProcessStartInfo(savedFilePath) { UseShellExecute = true });
        }

        public ILiveManager GetLiveManager()
        {
            return this;
        }

        /// <summary>
        /// A new handler for each replay browser.
        /// </summary>
        public IRequestHandler GetWebHandler()
        {
            return serviceProvider.GetService<TaobaoReplayRequestHandler>();
        }
    }
}
