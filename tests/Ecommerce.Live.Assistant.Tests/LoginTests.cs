/*
 * Drives the login flow through a CEF browser wired with the login service's request and load
 * handlers, then checks what the service announces on the message bus. A sign-in URL whose query
 * carries a name and phone must raise UserLoginSuccessBeforeSetCookies and then UserLoginSuccess
 * with that user. The browser's cookies are read back through a CookieVisitor over the global
 * cookie manager. After login, a cookie left on kuaishou.com must be gone and the session cookie
 * must be present. The report service must then call the server as the new user. A callback
 * without a successful sign-in raises only the first message.
 */
using Autofac;
using Calabash.Common;
using Ecommerce.Live.Assistant.AppHost;
using Ecommerce.Live.Assistant.Business;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Business.Common.Messages;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xilium.CefGlue;
using Xunit;

namespace Ecommerce.Live.Assistant.Tests
{
    /// <summary>
    /// Login: the main window's browser, wired as MainWindow wires it, reaches the login callback.
    /// </summary>
    [Collection("HttpClient.DefaultProxy")]
    public class LoginTests
    {
        /// <summary>
        /// Only creates the browser and returns at once. MembershipTests also uses it, and both
        /// files watch the outcome on the bus.
        /// </summary>
        internal static void OpenLoginBrowser(IContainer container, string url)
        {
            var loginService = container.Resolve<ILoginService>();
            var client = new ChromiumWebClient();
            client.SetCefRequestHandler(loginService.GetWebHandler() as CefRequestHandler);
            client.SetCefLoadHandler(loginService.GetLoadHandler() as CefLoadHandler);
            CefBrowserHost.CreateBrowser(CefWindowInfo.Create(), client, new CefBrowserSettings(), url);
        }

        /// <summary>
        /// Completes with every cookie in the global context once the visitor reports completion.
        /// It throws a TimeoutException if that takes more than 10 seconds.
        /// </summary>
        private static Task<List<System.Net.Cookie>> BrowserCookies()
        {
            var all = new TaskCompletionSource<List<System.Net.Cookie>>();
            var visitor = new CookieVisitor();
            visitor.OnComplete += cookies => all.TrySetResult(cookies);
            CefRequestContext.GetGlobalContext().GetCookieManager(null).VisitAllCookies(visitor);
            return all.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        [Fact]
        public async Task LoginAnnouncesTheUserAndHandsTheCookiesOn()
        {
            using var standIn = new StandInServer();
            using var container = AppBuilder.Build("Calabash", "draleno");
            // Empty URL and name delete every cookie, so cookies left by earlier tests cannot
            // satisfy the checks below.
            CefRequestContext.GetGlobalContext().GetCookieManager(null).DeleteCookies(string.Empty, string.Empty, null);
            var bus = container.Resolve<IMessageBus>();
            // A ConcurrentQueue is used because bus handlers may run on background tasks.
            var order = new ConcurrentQueue<string>();
            var login = new TaskCompletionSource<UserInfo>();
            bus.Subscre<UserLoginSuccessBeforeSetCookies>(e => order.Enqueue("before"), 1);
            bus.Subscre<UserLoginSuccess>(e => { order.Enqueue("login"); login.TrySetResult(e.Info); }, 1);

            // The Kuaishou tab's helper page leaves a kuaishou.com cookie in the browser.
            var kuaishou = new ChromiumWebClient();
            var kuaishouLoaded = new LoadHandler();
            kuaishou.SetCefLoadHandler(kuaishouLoaded);
            // This page is loaded before login so the later check shows that login removes the
            // kuaishou.com cookie.
            CefBrowserHost.CreateBrowser(CefWindowInfo.Create(), kuaishou, new CefBrowserSettings(), "http://assistant-help.example/kuaishou/Account");
            await kuaishouLoaded.Loaded.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Contains(await BrowserCookies(), c => c.Domain.Contains("kuaishou.com"));

            OpenLoginBrowser(container, "http://assistant.example/api/account/signin?userName=Ann&phone=13800000000");
            var user = await login.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The message sent before cookies are set must come first, and exactly one of each
            // must arrive by the time login completes.
            Assert.Equal(new[] { "before", "login" }, order);
            Assert.Equal("Ann", user.NickName);
            Assert.Equal("13800000000", user.Phone);
            // The server assigns the id, so the test only requires one.
            Assert.False(string.IsNullOrEmpty(user.Id));

            var left = await BrowserCookies();
            Assert.DoesNotContain(left, c => c.Domain.Contains("kuaishou.com"));
            Assert.Contains(left, c => c.Name == "session");

            // The network service calls the server as the signed-in user.
            container.Resolve<IReportService>().SendOpenObs();
            // Exactly one report must reach the server, and it must carry the signed-in user's id
            // as its account.
            Assert.Equal(user.Id, Assert.Single(standIn.Server.Reports).AccountId);
        }

        [Fact]
        public async Task CallbackWithoutSuccessAnnouncesNoLogin()
        {
            using var standIn = new StandInServer();
            using var container = AppBuilder.Build("Calabash", "draleno");
            var bus = container.Resolve<IMessageBus>();
            var before = new TaskCompletionSource<bool>();
            var loggedIn = false;
            bus.Subscre<UserLoginSuccessBeforeSetCookies>(e => before.TrySetResult(true), 1);
            bus.Subscre<UserLoginSuccess>(e => loggedIn = true, 1);

            OpenLoginBrowser(container, "http://login-helper.example/api/ExternalLoginCallback?code=nobody");
            await before.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The 500 ms pause gives a late UserLoginSuccess time to arrive before the test checks
            // that none did.
            await Task.Delay(500);
            Assert.False(loggedIn);
        }
    }
}
