/*
 * Hands out loggers that all write through one provider into a daily file named by the local date
 * under the application data logs folder. Each line carries a millisecond timestamp, the level in
 * brackets, the logger name and the message.
 */
using System;
using System.IO;

namespace Calabash.Common
{
    /// <summary>
    /// Writes every logger's lines into one file a day under ApplicationDataPath/logs.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    internal class FileLoggerProvider : ILoggerProvider
    {
        private readonly string logDirectory;
        /// <summary>
        /// One lock shared by every logger of this provider, so appends from different threads do
        /// not interleave.
        /// </summary>
        private readonly object writeLock = new object();

        public FileLoggerProvider(IAppConfigure appConfigure)
        {
            logDirectory = Path.Combine(appConfigure.ApplicationDataPath, "logs");
        }

        ILogger ILoggerProvider.GetLogger(string name)
        {
            return new FileLogger(this, name);
        }

        private void Write(string level, string name, string message)
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {name}: {message}{Environment.NewLine}";
            lock (writeLock)
            {
                // The directory is created again on every write, so logging carries on even if the
                // folder is removed while the program runs.
                Directory.CreateDirectory(logDirectory);
                // The file name is taken from the local date at the moment of writing, so a new
                // file begins each day.
                File.AppendAllText(Path.Combine(logDirectory, $"{DateTime.Now:yyyyMMdd}.log"), line);
            }
        }

        private class FileLogger : ILogger
        {
            private readonly FileLoggerProvider provider;
            private readonly string name;

            internal FileLogger(FileLoggerProvider provider, string name)
            {
                this.provider = provider;
                this.name = name;
            }

            void ILogger.Error(string message)
            {
                // The bracketed level text is fixed per method: ERROR here, DEBUG below.
                provider.Write("ERROR", name, message);
            }

            void ILogger.Debug(string message)
            {
                provider.Write("DEBUG", name, message);
            }
        }
    }
}
