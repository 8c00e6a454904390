using Calabash.Common;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Common;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace Ecommerce.Live.Assistant.Business
{
    /// <summary>
    /// Watches one streaming tool, a host program whose path, log and download page are kept in the
    /// work-directory storage (the program folder's config.ini) under the section the derived class
    /// names. Every tick publishes the tool's state and, while the tool this program started runs,
    /// the last push address that the tool has written to its log since it was started.
    /// </summary>
    abstract class LiveToolComponent : IDisposable
    {
        internal const string ExePathKey = "ExePath";
        internal const string LogPathKey = "LogPath";
        internal const string DownloadUrlKey = "DownloadUrl";
        private const int interval = 500;

        /// <summary>
        /// rtmp://server/app/key: the server part up to the last slash, then the key.
        /// </summary>
        private static readonly Regex pushAddress = new Regex(@"(rtmp://\S+)/([^\s/]+)");

        protected readonly IMessageBus messageBus;
        private readonly IWorkDirectoryStorage workDirectoryStorage;
        private readonly ILogger log;
        private readonly string section;
        private readonly object sync = new object();
        private readonly Timer timer;
        private Process started;
        private long logStart;
        private bool codeShown;

        protected LiveToolComponent(IWorkDirectoryStorage workDirectoryStorage, IMessageBus messageBus, ILoggerProvider loggerProvider, string section)
        {
            this.workDirectoryStorage = workDirectoryStorage;
            this.messageBus = messageBus;
            this.section = section;
            log = loggerProvider.GetLogger(GetType().Name);
            timer = new Timer(_ => Tick(), null, interval, interval);
        }

        protected abstract void PublishStatus(ExeStatus status);

        protected abstract void PublishStreamCode(bool isSuccess, string liveUrl, string liveCode);

        protected void Operate(ExeOperation operation)
        {
            lock (sync)
            {
                try
                {
                    switch (operation)
                    {
                        case ExeOperation.Download:
                            OpenWithDefaultBrowser.Open(Value(DownloadUrlKey));
                            break;
                        case ExeOperation.ReOpen:
                            foreach (var process in Running(PathValue(ExePathKey)))
                            {
                                process.Kill();
                                process.WaitForExit(5000);
                            }
                            goto case ExeOperation.Open;
                        case ExeOperation.Open:
                            var exePath = PathValue(ExePathKey);
                            var logPath = PathValue(LogPathKey);
                            // What the log held before this start belongs to an earlier run.
                            logStart = File.Exists(logPath) ? new FileInfo(logPath).Length : 0;
                            started = Process.Start(new ProcessStartInfo(exePath) { WorkingDirectory = Path.GetDirectoryName(exePath) });
                            break;
                    }
                }
                catch (Exception e)
                {
                    log.Error(section + " " + operation + ": " + e.Message);
                }
            }
        }

        /// <summary>
        /// Published on every tick, so a tab that turns valid later shows the state at once. When
        /// the tool this program started ends, one failed stream code hides the code shown.
        /// </summary>
        private void Tick()
        {
            if (!Monitor.TryEnter(sync))
            {
                return;
            }
            try
            {
                var status = Status(PathValue(ExePathKey));
                PublishStatus(status);
                var address = status == ExeStatus.isOpened ? LastPushAddress() : null;
                if (address != null)
                {
                    PublishStreamCode(true, address.Groups[1].Value, address.Groups[2].Value);
                }
                else if (codeShown)
                {
                    PublishStreamCode(false, null, null);
                }
                codeShown = address != null;
            }
            catch (Exception e)
            {
                log.Error(section + ": " + e.Message);
            }
            finally
            {
                Monitor.Exit(sync);
            }
        }

        private ExeStatus Status(string exePath)
        {
            if (started != null && !started.HasExited)
            {
                return ExeStatus.isOpened;
            }
            if (!File.Exists(exePath))
            {
                return ExeStatus.needInstall;
            }
            return Running(exePath).Any() ? ExeStatus.needReopen : ExeStatus.needOpen;
        }

        private Match LastPushAddress()
        {
            var logPath = PathValue(LogPathKey);
            if (!File.Exists(logPath))
            {
                return null;
            }
            using (var stream = new FileStream(logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // A log shorter than at the start has been begun anew.
                stream.Position = stream.Length < logStart ? 0 : logStart;
                var matches = pushAddress.Matches(new StreamReader(stream).ReadToEnd());
                return matches.Count > 0 ? matches[matches.Count - 1] : null;
            }
        }

        /// <summary>
        /// The processes of the tool at that path, by name and, where it can be read, by file.
        /// </summary>
        private static Process[] Running(string exePath)
        {
            return Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exePath)).Where(process =>
            {
                try
                {
                    return string.Equals(process.MainModule.FileName, Path.GetFullPath(exePath), StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    // Another user's or an elevated process: its name is all there is to go by.
                    return true;
                }
            }).ToArray();
        }

        /// <summary>
        /// A path in the settings, relative to the program folder unless it is absolute.
        /// </summary>
        internal static string ProgramFolderPath(string path)
        {
            return path == null ? null : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
        }

        private string PathValue(string key)
        {
            return ProgramFolderPath(Value(key));
        }

        private string Value(string key)
        {
            workDirectoryStorage.GetValue(section, key, out var value);
            return value;
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
