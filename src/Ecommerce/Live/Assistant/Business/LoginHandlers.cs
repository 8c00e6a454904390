/*
 * Turns a login made in the embedded browser into an application login.
 * LoginResourceRequestHandler copies each response body through a tee filter into a buffer. When
 * the external login callback completes, it publishes UserLoginSuccessBeforeSetCookies and parses
 * the buffered JSON into a UserInfo. It then reads every browser cookie on a background task
 * through CookieVisitor. After the last cookie is seen, the cookies go to the network service,
 * cookies of one domain are deleted from the browser, and UserLoginSuccess is published with the
 * stored UserInfo.
 */
#nullable disable

using Calabash.Common;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Business.Common.Messages;
using Ecommerce.Live.Assistant.Common;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xilium.CefGlue;

namespace Ecommerce.Live.Assistant.Business
{
    [Inject(LifetimeType.InstancePerDependency)]
    class LoginResourceRequestHandler : CefResourceRequestHandler
    {
        private readonly ILogger logger;
        private readonly IMessageBus messageBus;

        private readonly INetworkService networkService;
        /// <summary>
        /// Replaced on every response that gets a filter, so when a load completes it holds the
        /// body of the latest filtered response.
        /// </summary>
        private System.IO.MemoryStream memoryStream;

        /// <summary>
        /// Set from the callback body and read later in the cookie callback, so it carries login
        /// data across the two asynchronous steps.
        /// </summary>
        private UserInfo userInfo;

        private List<System.Net.Cookie> cookies = new List<System.Net.Cookie>();
        public LoginResourceRequestHandler(IMessageBus messageBus, ILoggerProvider loggerProvider, INetworkService networkService)
        {
            logger = loggerProvider.GetLogger("LoginResourceRequestHandler");
            this.messageBus = messageBus;
            this.networkService = networkService;
        }
        protected override CefCookieAccessFilter GetCookieAccessFilter(CefBrowser browser, CefFrame frame, CefRequest request)
        {
            // Returning null applies no per-request cookie filtering.
            return null;
        }

        protected override void OnResourceLoadComplete(CefBrowser browser, CefFrame frame, CefRequest request, CefResponse response, CefUrlRequestStatus status, long receivedContentLength)
        {
            var uri = new Uri(request.Url).ToString();
            //登录成功
            if (uri.Contains("login-helper.example/api/ExternalLoginCallback"))
            {
                // Published synchronously, so its handlers finish before parsing and cookie
                // reading begin.
                this.messageBus.Publish(new UserLoginSuccessBeforeSetCookies(), syncExecution: true);
                if (memoryStream != null)
                {
                    try
                    {
                        var data = memoryStream.ToArray();
                        string jsonStr = Encoding.UTF8.GetString(data);
                        JObject jObject = JObject.Parse(jsonStr);
                        // Only a body whose isSuccess is true and whose data is present goes on to
                        // cookie reading. A parse error or any other exception in these steps is
                        // logged as a failure, and no cookies are read.
                        if (jObject["isSuccess"] != null && jObject["isSuccess"].Value<bool>())
                        {
                            if (jObject["data"] == null) return;
                            var userJson = jObject["data"] as JObject;
                            var userId = userJson.GetValue("userId").Value<string>();
                            var userName = userJson.GetValue("userName").Value<string>();
                            var phone = userJson.GetValue("phone").Value<string>();
                            var iconUrl = userJson.GetValue("iconUrl").Value<string>();
                            userInfo = new UserInfo
                            {                             
                                 FaceUrl=iconUrl,
                                Id=userId,
                                NickName=userName,
                                Phone=phone
                            };

                            GetCookies();
                        }
                    }
                    catch
                    {
                        logger.Error("登陆信息解析失败");
                    }
                }
            }
        }


        void GetCookies()
        {
            // The cookie walk runs on a separate task. If there is no global request context it
            // stops quietly, and UserLoginSuccess is never published.
            Task.Factory.StartNew(() =>
            {

                CookieVisitor visitor = new CookieVisitor();
                visitor.OnComplete += Visitor_OnComplete;
                var requestContext = CefRequestContext.GetGlobalContext();
                if (requestContext == null)
                {
                    return;
                }
                var cookieManager = requestContext.GetCookieManager(null);
                cookieManager.VisitAllCookies(visitor);
            });
        }
        /// <summary>
        /// Writes every cookie to the console as domain name=value.
        /// </summary>
        void WriteCookie()
        {
            CookieVisitor visitor = new CookieVisitor();
            visitor.OnComplete += (list) =>
            {
                list.ForEach(x => Console.WriteLine(x.Domain + " " + x.Name + "=" + x.Value));
            };
            var requestContext = CefRequestContext.GetGlobalContext();
            if (requestContext == null)
            {
                return;
            }
            var cookieManager = requestContext.GetCookieManager(null);
            cookieManager.VisitAllCookies(visitor);
        }


        /// <summary>
        /// All cookies go to the network service before any are deleted, so the service keeps
        /// copies of the domain cookies that are then removed from the browser.
        /// </summary>
        private void Visitor_OnComplete(List<System.Net.Cookie> obj)
        {
            networkService.SetCookies(CreateCookieContainer(obj));
            var kuaishouCookies = obj.ToList().Where(x => x.Domain.Contains("kuaishou.com")).ToList();
            var requestContext = CefRequestContext.GetGlobalContext();
            var cookieManager = requestContext.GetCookieManager(null);
            kuaishouCookies.ForEach(x =>
            {
                var url = "http://" + (x.Domain.StartsWith('.') ? "www" + x.Domain : x.Domain);
                cookieManager.DeleteCookies(url, x.Name, null);
            });
            this.messageBus.Publish(new UserLoginSuccess(userInfo), syncExecution: true);
        }


        private void visitor_SendCookie(CefCookie obj)
        {
            cookies.Add(ConvertTo(obj));
        }
        private System.Net.Cookie ConvertTo(CefCookie cefCookie)
        {
            string name = cefCookie.Name;
            string value = cefCookie.Value;
            string host = cefCookie.Domain;
            string path = cefCookie.Path;
            DateTime? expires = cefCookie.Expires;
            var nativeCookie = new System.Net.Cookie(name, value, path, host);
            // Without an expiry, the cookie stays a session cookie.
            if (expires.HasValue) nativeCookie.Expires = expires.Value;
            return nativeCookie;
        }
        /// <summary>
        /// Cookies the container rejects, such as ones with a domain it will not accept, are
        /// skipped silently.
        /// </summary>
        private System.Net.CookieContainer CreateCookieContainer(IEnumerable<System.Net.Cookie> cookies)
        {
            var cookieContainer = new System.Net.CookieContainer();
            Console.WriteLine();
            foreach (var nativeCookie in cookies)
            {
                try
                {
                    cookieContainer.Add(nativeCookie);
                }
                catch (Exception)
                {

                }
            }
            return cookieContainer;
        }
        protected override CefResponseFilter GetResourceResponseFilter(CefBrowser browser, CefFrame frame, CefRequest request, CefResponse response)
        {
            // A fresh buffer per response keeps bodies from running together; the filter writes
            // into it as data streams in.
            memoryStream = new System.IO.MemoryStream();
            return new TaobaoReplayCefResponseFilter(memoryStream);
        }


    }

    /// <summary>
    /// Collects browser cookies during a CEF cookie walk. Cookies whose name is in the remove set
    /// are deleted and left out, and the collected list goes to OnComplete at the end of the walk.
    /// </summary>
    class CookieVisitor : CefCookieVisitor, IDisposable
    {
        private bool destroyed;
        private System.Threading.ManualResetEvent completed;
        public event Action<List<System.Net.Cookie>> OnComplete;
        internal CookieVisitor(string[] removes = null)
        {            
            if(removes!=null)
            {
                foreach (var item in removes)
                {
                    this.removes.Add(item);
                }
            }
        }

        List<System.Net.Cookie> cookies = new List<System.Net.Cookie>();

        readonly HashSet<string> removes = new HashSet<string>();
        internal List<System.Net.Cookie> Result
        {
            get { return cookies; }
        }
        /// <summary>
        /// count is zero-based, so the last cookie has count total - 1: with total 3, OnComplete
        /// fires at count 2 and the walk stops. OnComplete is raised only here, so it fires only
        /// when that last cookie is kept, and never when the walk visits nothing.
        /// </summary>
        protected override bool Visit(CefCookie cookie, int count, int total, out bool delete)
        {
            delete = false;
            // After Dispose, the walk stops at the next cookie.
            if (destroyed) return false;

            delete = removes.Contains(cookie.Name);
            if (!delete)
            {
                cookies.Add(ConvertTo(cookie));
                if (count == total - 1)
                {
                    OnComplete(cookies);
                    return false;
                }
            }
            return true;
        }

        private System.Net.Cookie ConvertTo(CefCookie cefCookie)
        {
            string name = cefCookie.Name;
            string value = cefCookie.Value;
            string host = cefCookie.Domain;
            string path = cefCookie.Path;
            DateTime? expires = cefCookie.Expires;
            var nativeCookie = new System.Net.Cookie(name, value, path, host);
            if (expires.HasValue) nativeCookie.Expires = expires.Value;
            return nativeCookie;
        }

        void IDisposable.Dispose()
        {
            if (!destroyed)
            {
                destroyed = true;
            }
        }
    }

}
