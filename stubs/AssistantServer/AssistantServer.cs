// Stand-in for the assistant's server, a sign-in and billing service that cannot be had here, and
// for the helper pages. Not the real service: a small HTTP server on 127.0.0.1 that answers the
// program's host names (assistant.example, login-helper.example, assistant-help.example and the
// Kuaishou page) when it is the program's HTTP proxy.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AssistantServer
{
    public sealed class Account
    {
        public string Id { get; init; }
        public string Name { get; init; }
        public string Phone { get; init; }
    }

    /// <summary>
    /// A report that the program posted: its kind (appused, danmu, obs), the signed-in account's id
    /// (null without a session cookie) and the JSON body.
    /// </summary>
    public sealed record Report(string Kind, string AccountId, string Body);

    public sealed class AssistantServer : IAsyncDisposable
    {
        private const string Assistant = "assistant.example";
        private const string LoginHelper = "login-helper.example";
        private const string Help = "assistant-help.example";

        private readonly WebApplication app;
        private readonly ConcurrentDictionary<string, Account> accounts = new ConcurrentDictionary<string, Account>();
        private int lastAccountId;

        public string Address { get; }
        public ConcurrentQueue<Report> Reports { get; } = new ConcurrentQueue<Report>();

        public string QQ { get; set; } = "10001";
        public string QQLink { get; set; } = "http://assistant-help.example/qq-group";
        public string HelpUrl { get; set; } = "http://assistant-help.example/help";
        public string AboutUsUrl { get; set; } = "http://assistant-help.example/about";

        /// <summary>
        /// Starts serving on the address (port 0 takes a free port) and returns once it listens.
        /// </summary>
        public static AssistantServer Start(string url)
        {
            return new AssistantServer(url);
        }

        private AssistantServer(string url)
        {
            var builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            app = builder.Build();
            app.Urls.Add(url);
            MapAccount();
            MapReports();
            MapHelpPages();
            app.StartAsync().Wait();
            Address = app.Urls.First();
        }

        private void MapAccount()
        {
            app.MapGet("/api/account", () => Results.Content(
                "<html><body><form action=\"/api/account/signin\">" +
                "<input name=\"userName\" placeholder=\"用户名\"/><input name=\"phone\" placeholder=\"手机号\"/>" +
                "<button type=\"submit\">登录</button></form></body></html>", "text/html")).RequireHost(Assistant);

            // Signs the user in with a session cookie, then hands over to the login callback.
            app.MapGet("/api/account/signin", (HttpContext context, string userName, string phone) =>
            {
                var account = new Account { Id = Interlocked.Increment(ref lastAccountId).ToString(), Name = userName, Phone = phone };
                accounts[account.Id] = account;
                context.Response.Cookies.Append("session", account.Id, new CookieOptions { Path = "/" });
                return Results.Redirect("http://" + LoginHelper + "/api/ExternalLoginCallback?code=" + account.Id);
            }).RequireHost(Assistant);

            app.MapGet("/api/ExternalLoginCallback", (string code) =>
            {
                if (code == null || !accounts.TryGetValue(code, out var account))
                {
                    return Results.BadRequest(new { error = "unknown sign-in" });
                }
                return Results.Json(new
                {
                    isSuccess = true,
                    data = new { userId = account.Id, userName = account.Name, phone = account.Phone, iconUrl = "" }
                });
            }).RequireHost(LoginHelper);

            app.MapGet("/api/info", () => Results.Json(new { qq = QQ, qqLink = QQLink, helpUrl = HelpUrl, aboutUsUrl = AboutUsUrl })).RequireHost(Assistant);
        }

        private void MapReports()
        {
            app.MapPost("/api/report/{kind}", async (HttpContext context, string kind) =>
            {
                using var reader = new StreamReader(context.Request.Body);
                Reports.Enqueue(new Report(kind, context.Request.Cookies["session"], await reader.ReadToEndAsync()));
                return Results.Ok();
            }).RequireHost(Assistant);
        }

        /// <summary>
        /// The Kuaishou helper page signs in to kuaishou.com in the page's browser, which leaves a
        /// kuaishou.com cookie there.
        /// </summary>
        private void MapHelpPages()
        {
            app.MapGet("/kuaishou/Account", () => Results.Content(
                "<html><body><p>快手推流码助手</p><iframe src=\"http://www.kuaishou.com/helper/signin\"></iframe></body></html>", "text/html")).RequireHost(Help);

            app.MapGet("/helper/signin", (HttpContext context) =>
            {
                context.Response.Cookies.Append("kuaishou.live.web_st", Guid.NewGuid().ToString("N"), new CookieOptions { Domain = ".kuaishou.com", Path = "/" });
                return Results.Content("<html><body>signed in</body></html>", "text/html");
            }).RequireHost("www.kuaishou.com");
        }

        public async ValueTask DisposeAsync()
        {
            await app.DisposeAsync();
        }
    }
}
