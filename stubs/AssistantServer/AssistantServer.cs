// Stand-in for the assistant's server, a sign-in and billing service that cannot be had here, and
// for the helper pages. Not the real service: a small HTTP server on 127.0.0.1 that answers the
// program's host names (assistant.example, login-helper.example, assistant-help.example and the
// Kuaishou page) when it is the program's HTTP proxy. Every account is unpaid: only an in-process
// call (MarkPaid, PayOrder) makes it a member.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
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

    public sealed class Order
    {
        public string Id { get; init; }
        public string AccountId { get; init; }
        public string ProductId { get; init; }
        public bool Paid { get; set; }
    }

    public sealed class AssistantServer : IAsyncDisposable
    {
        private const string Assistant = "assistant.example";
        private const string LoginHelper = "login-helper.example";
        private const string Help = "assistant-help.example";

        private readonly WebApplication app;
        private readonly ConcurrentDictionary<string, Account> accounts = new ConcurrentDictionary<string, Account>();
        private int lastAccountId;

        private static readonly Dictionary<string, (string Name, string[] Platforms)> products = new Dictionary<string, (string, string[])>
        {
            ["V006"] = ("淘宝推流码会员", new[] { "taobao" }),
            ["V008"] = ("抖音推流码会员", new[] { "douyin" }),
            ["V009"] = ("淘宝抖音推流码会员", new[] { "taobao", "douyin" }),
        };
        private readonly ConcurrentDictionary<(string AccountId, string Platform), DateTime> memberships = new ConcurrentDictionary<(string, string), DateTime>();
        private readonly ConcurrentDictionary<string, Order> orders = new ConcurrentDictionary<string, Order>();
        private int lastOrderId;
        private (string Version, string MinVersion, byte[] Installer)? release;

        /// <summary>
        /// Days of membership that one purchase adds.
        /// </summary>
        public const int MembershipDays = 30;

        /// <summary>
        /// The address of the notice that the program is to show; none when null.
        /// </summary>
        public string NoticeUrl { get; set; }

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
            MapMembership();
            MapStore();
            MapUpdateAndNotice();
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

        /// <summary>
        /// Adds a membership of the product's platforms to the account.
        /// </summary>
        public void MarkPaid(string accountId, string productId)
        {
            foreach (var platform in products[productId].Platforms)
            {
                memberships.AddOrUpdate((accountId, platform), key => DateTime.Now.AddDays(MembershipDays),
                    (key, expire) => (expire > DateTime.Now ? expire : DateTime.Now).AddDays(MembershipDays));
            }
        }

        /// <summary>
        /// The payment of an order of the store arrives.
        /// </summary>
        public void PayOrder(string orderId)
        {
            var order = orders[orderId];
            order.Paid = true;
            MarkPaid(order.AccountId, order.ProductId);
        }

        /// <summary>
        /// Publishes a release: its version, the lowest version that may skip it, its installer.
        /// </summary>
        public void PublishRelease(string version, string minVersion, byte[] installer)
        {
            release = (version, minVersion, installer);
        }

        private Account SignedIn(HttpContext context)
        {
            var session = context.Request.Cookies["session"];
            return session != null && accounts.TryGetValue(session, out var account) ? account : null;
        }

        private object Membership(string accountId, string platform)
        {
            var expire = memberships.TryGetValue((accountId, platform), out var paidUntil) ? paidUntil : DateTime.Now;
            var remainDays = Math.Max(0, (int)Math.Ceiling((expire - DateTime.Now).TotalDays));
            return new { expireTime = expire, remainDays, vipType = remainDays > 0 ? "vip" : "free" };
        }

        private void MapMembership()
        {
            app.MapGet("/api/vip", (HttpContext context) =>
            {
                var account = SignedIn(context);
                return account == null ? Results.Unauthorized()
                    : Results.Json(new { taobao = Membership(account.Id, "taobao"), douyin = Membership(account.Id, "douyin") });
            }).RequireHost(Assistant);
        }

        /// <summary>
        /// The store page takes the chosen goods, opens an order and goes on to its
        /// payment page, which looks for the paid result; that result is refused until the order is paid.
        /// </summary>
        private void MapStore()
        {
            app.MapGet("/api/store", (HttpContext context, string productId) =>
            {
                var account = SignedIn(context);
                if (account == null || productId == null || !products.ContainsKey(productId))
                {
                    return Results.BadRequest(new { error = "no account or no such goods" });
                }
                var order = new Order { Id = Interlocked.Increment(ref lastOrderId).ToString(), AccountId = account.Id, ProductId = productId };
                orders[order.Id] = order;
                return Results.Redirect("http://" + Assistant + "/api/store/pay?orderId=" + order.Id);
            }).RequireHost(Assistant);

            app.MapGet("/api/store/pay", (string orderId) => orderId == null || !orders.TryGetValue(orderId, out var order)
                ? Results.NotFound()
                : Results.Content("<html><head><meta http-equiv=\"refresh\" content=\"3;url=/api/store/paid?orderId=" + order.Id + "\"/></head>" +
                    "<body>订单 " + order.Id + "：" + products[order.ProductId].Name + "，请完成支付</body></html>", "text/html")).RequireHost(Assistant);

            app.MapGet("/api/store/paid", (string orderId) => orderId != null && orders.TryGetValue(orderId, out var order) && order.Paid
                ? Results.Content("<html><body>支付成功</body></html>", "text/html")
                : Results.Content("<html><body>未支付</body></html>", "text/html", null, StatusCodes.Status402PaymentRequired)).RequireHost(Assistant);
        }

        private void MapUpdateAndNotice()
        {
            app.MapGet("/api/update", () => release is (var version, var minVersion, _)
                ? Results.Json(new { version, minVersion, url = "http://" + Assistant + "/download/setup.exe" })
                : Results.Json(new { })).RequireHost(Assistant);

            app.MapGet("/download/setup.exe", () => release is (_, _, var installer)
                ? Results.Bytes(installer, "application/octet-stream")
                : Results.NotFound()).RequireHost(Assistant);

            app.MapGet("/api/notice", () => Results.Json(new { url = NoticeUrl })).RequireHost(Assistant);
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

        /// <summary>
        /// Ends when the host is told to stop (Ctrl+C or SIGTERM) and has stopped serving.
        /// </summary>
        public Task WaitForShutdownAsync()
        {
            return app.WaitForShutdownAsync();
        }

        public async ValueTask DisposeAsync()
        {
            await app.DisposeAsync();
        }
    }
}
