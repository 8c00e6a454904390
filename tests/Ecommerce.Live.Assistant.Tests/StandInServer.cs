using System;
using System.Net;
using System.Net.Http;

namespace Ecommerce.Live.Assistant.Tests
{
    /// <summary>
    /// The server's stand-in on 127.0.0.1 as the process's HTTP proxy, so that the program's host
    /// names reach it; the previous proxy comes back on Dispose.
    /// </summary>
    sealed class StandInServer : IDisposable
    {
        private readonly IWebProxy previousProxy = HttpClient.DefaultProxy;

        internal AssistantServer.AssistantServer Server { get; } = AssistantServer.AssistantServer.Start("http://127.0.0.1:0");

        internal StandInServer()
        {
            HttpClient.DefaultProxy = new WebProxy(Server.Address);
        }

        public void Dispose()
        {
            HttpClient.DefaultProxy = previousProxy;
            Server.DisposeAsync().AsTask().Wait();
        }
    }
}
