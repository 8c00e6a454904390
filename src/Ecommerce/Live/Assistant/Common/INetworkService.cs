using System.Net;

namespace Ecommerce.Live.Assistant.Common
{
    /// <summary>
    /// The program's HTTP calls to its server, made with the cookies of the signed-in user.
    /// </summary>
    interface INetworkService
    {
        void SetCookies(CookieContainer cookies);

        /// <summary>
        /// The body of a successful GET; a failed call throws.
        /// </summary>
        string Get(string url);

        /// <summary>
        /// Posts data as JSON and returns the body of a successful answer; a failed call throws.
        /// </summary>
        string Post(string url, object data);
    }
}
