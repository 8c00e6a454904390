/*
 * Sends GET requests and JSON POST requests to the server, and returns the body of the answer as a
 * string. Each call carries the cookie container that SetCookies last stored. Send builds a new
 * client and handler for every request, waits for the answer on the calling thread, and throws
 * when the status code is not a success code.
 */
using Calabash.Common;
using Ecommerce.Live.Assistant.Common;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http;
using System.Text;

namespace Ecommerce.Live.Assistant.Business
{
    /// <summary>
    /// Keeps the cookies that the login hands over and sends them with every call.
    /// </summary>
    [Inject(LifetimeType.Singleton)]
    class NetworkService : INetworkService
    {
        private CookieContainer cookies = new CookieContainer();

        public void SetCookies(CookieContainer cookies)
        {
            this.cookies = cookies;
        }

        public string Get(string url)
        {
            return Send(new HttpRequestMessage(HttpMethod.Get, url));
        }

        public string Post(string url, object data)
        {
            return Send(new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = new StringContent(JsonConvert.SerializeObject(data), Encoding.UTF8, "application/json")
            });
        }

        private string Send(HttpRequestMessage request)
        {
            // A new handler is built for every call, so a container swapped in by SetCookies is
            // used from the next request on. Disposing the request also disposes its JSON content.
            using (request)
            using (var client = new HttpClient(new HttpClientHandler { CookieContainer = cookies }))
            {
                // This blocks the calling thread until the answer arrives. NotifyService and
                // UpdateService therefore call it from inside Task.Run.
                var response = client.SendAsync(request).Result;
                response.EnsureSuccessStatusCode();
                return response.Content.ReadAsStringAsync().Result;
            }
        }
    }
}
