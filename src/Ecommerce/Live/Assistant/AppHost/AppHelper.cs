/*
 * Reads the process's command-line arguments once, in the static constructor, as key=value pairs
 * into CommandLineArgs, then sets Debug from a "debug" entry. Skip(1) drops the first element,
 * which is the program itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ecommerce.Live.Assistant.AppHost
{
    /// <summary>
    /// 应用程序辅助类
    /// </summary>
    static class AppHelper
    {
        internal readonly static Dictionary<string, string> CommandLineArgs = new Dictionary<string, string>();
        internal readonly static bool Debug = false;
        static AppHelper()
        {
            foreach (var p in Environment.GetCommandLineArgs().Skip(1))
            {
                var k = p.Split('=');
                // Only arguments with exactly one '=' are kept. "a=b=c" splits into three parts
                // and is ignored, as is a bare flag.
                if (k.Length == 2)
                {
                    // Keys are lowercased, so "Debug=true" and "debug=true" share one entry. A
                    // later duplicate overwrites the earlier value.
                    var key = k[0].Trim().ToLower();
                    var value = k[1].Trim();
                    if (!CommandLineArgs.ContainsKey(key))
                    {
                        CommandLineArgs.Add(key, value);
                    }
                    else
                    {
                        CommandLineArgs[key] = value;
                    }
                }
            }
            if (CommandLineArgs.TryGetValue("debug", out string value1))
            {
                // An unparsable value such as "yes" leaves Debug false, because TryParse writes
                // false when it fails.
                bool.TryParse(value1, out Debug);
            }
        }
    }
}
