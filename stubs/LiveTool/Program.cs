// Stand-in for the Taobao and Douyin streaming tools, host programs that cannot be had here. Not the
// real tools: started with no arguments, it writes the push address held by push.txt beside it into
// its log live.log beside it, as the real tools log the address they push to, and keeps running.
using System;
using System.IO;
using System.Threading;

namespace LiveTool
{
    static class Program
    {
        static void Main()
        {
            var pushFile = Path.Combine(AppContext.BaseDirectory, "push.txt");
            if (File.Exists(pushFile))
            {
                var address = File.ReadAllText(pushFile).Trim();
                File.AppendAllText(Path.Combine(AppContext.BaseDirectory, "live.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} push url: {address}{Environment.NewLine}");
            }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
