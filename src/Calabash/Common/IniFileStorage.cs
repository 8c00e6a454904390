/*
 * Keeps section/key strings in an INI file, reading the whole file again on each get and writing
 * it out again in full on each set, both under a per-instance lock. Section and key names match
 * without regard to case. Two subclasses choose the file: config.ini under the application data
 * path, or config.ini in the program's base directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Calabash.Common
{
    /// <summary>
    /// Section/key values in an INI file: [section] lines, then key=value lines.
    /// </summary>
    internal abstract class IniFileStorage
    {
        private readonly string filePath;
        /// <summary>
        /// Keeps SetValue's read-modify-write on this instance from interleaving with another get
        /// or set on it.
        /// </summary>
        private readonly object fileLock = new object();

        protected IniFileStorage(string filePath)
        {
            this.filePath = filePath;
        }

        public bool GetValue(string section, string key, out string value)
        {
            lock (fileLock)
            {
                // Assigned first because the && may skip the inner TryGetValue when the section is
                // missing, and an out parameter must always be set. A missing section or key gives
                // false and null.
                value = null;
                return Read().TryGetValue(section, out var values) && values.TryGetValue(key, out value);
            }
        }

        public void SetValue(string section, string key, string value)
        {
            lock (fileLock)
            {
                var sections = Read();
                if (!sections.TryGetValue(section, out var values))
                {
                    sections[section] = values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                // Null is stored as an empty string, so a later GetValue returns true with ""
                // rather than false.
                values[key] = value ?? string.Empty;
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                // Writes each section header followed by its key=value lines. Comments, blank
                // lines and lines outside any section in the old file are not kept. For example,
                // section a with x=1 becomes the lines "[a]" and "x=1".
                File.WriteAllLines(filePath, sections.SelectMany(s => new[] { $"[{s.Key}]" }.Concat(s.Value.Select(v => $"{v.Key}={v.Value}"))));
            }
        }

        private Dictionary<string, Dictionary<string, string>> Read()
        {
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(filePath))
            {
                return sections;
            }
            Dictionary<string, string> current = null;
            foreach (var line in File.ReadAllLines(filePath).Select(l => l.Trim()))
            {
                // A bracketed line opens a section, and its name is trimmed. A repeated header
                // continues the section it already named instead of replacing it.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    var name = line.Substring(1, line.Length - 2).Trim();
                    if (!sections.TryGetValue(name, out current))
                    {
                        sections[name] = current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    }
                    continue;
                }
                var split = line.IndexOf('=');
                // Lines before the first header, lines without "=" and lines starting with "=" are
                // skipped. The first "=" splits the line, so "k=a=b" gives key k and value "a=b".
                // Both sides are trimmed, so outer spaces in a value do not survive a round trip,
                // and a repeated key keeps its last value.
                if (current != null && split > 0)
                {
                    current[line.Substring(0, split).Trim()] = line.Substring(split + 1).Trim();
                }
            }
            return sections;
        }
    }

    [Inject(LifetimeType.Singleton)]
    internal class ApplicationStorage : IniFileStorage, IApplicationStorage
    {
        public ApplicationStorage(IAppConfigure appConfigure)
            : base(Path.Combine(appConfigure.ApplicationDataPath, "config.ini"))
        {
        }
    }

    [Inject(LifetimeType.Singleton)]
    internal class WorkDirectoryStorage : IniFileStorage, IWorkDirectoryStorage
    {
        /// <summary>
        /// The file sits beside the program's binaries rather than in the user's application data
        /// folder.
        /// </summary>
        public WorkDirectoryStorage()
            : base(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini"))
        {
        }
    }
}
