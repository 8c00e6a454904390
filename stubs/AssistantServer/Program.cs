using System;

namespace AssistantServer
{
    static class Program
    {
        /// <summary>
        /// Serves on the address given as the first argument (default http://127.0.0.1:5080) until
        /// Ctrl+C or SIGTERM.
        /// </summary>
        static void Main(string[] args)
        {
            var server = AssistantServer.Start(args.Length > 0 ? args[0] : "http://127.0.0.1:5080");
            Console.WriteLine("Serving on " + server.Address + "; use it as the HTTP proxy.");
            server.WaitForShutdownAsync().Wait();
            server.DisposeAsync().AsTask().Wait();
        }
    }
}
