/*
 * Checks membership and payment after a login made through the shared OpenLoginBrowser helper. An
 * unpaid account receives three AuthorityUpdate messages, all false, and zero remaining days.
 * After the server marks the account paid, a RefreshAuthority message brings three true rights and
 * the server's MembershipDays for both platforms. The charge test opens store pages in browsers
 * wired with the charge service's handlers. Choosing a product yields a pay URL that carries the
 * order id. The paid page raises ChargeGoodsSuccess and RefreshAuthority only after the server has
 * paid that order.
 */
using Autofac;
using Calabash.Common;
using Ecommerce.Live.Assistant.AppHost;
using Ecommerce.Live.Assistant.Business.Common;
using Ecommerce.Live.Assistant.Business.Common.Messages;
using Ecommerce.Live.Assistant.Common.AuthorityModel;
using Ecommerce.Live.Assistant.Common.AuthorityModel.Message;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;
using Xilium.CefGlue;
using Xunit;

namespace Ecommerce.Live.Assistant.Tests
{
    /// <summary>
    /// Membership and authority after login, and the charge.
    /// </summary>
    [Collection("HttpClient.DefaultProxy")]
    public class MembershipTests
    {
        /// <summary>
        /// Gathers AuthorityUpdate messages into a sorted map until three distinct keys are
        /// present, each wait lasting up to 10 seconds. A key repeated within one batch makes Add
        /// throw.
        /// </summary>
        private static SortedDictionary<string, bool> NextRights(BlockingCollection<AuthorityUpdate> updates)
        {
            var rights = new SortedDictionary<string, bool>();
            while (rights.Count < 3)
            {
                Assert.True(updates.TryTake(out var update, TimeSpan.FromSeconds(10)));
                rights.Add(update.Key, update.Value);
            }
            return rights;
        }

        [Fact]
        public async Task AnUnpaidAccountHasNoRightsUntilItPays()
        {
            using var standIn = new StandInServer();
            using var container = AppBuilder.Build("Calabash", "draleno");
            var vipService = container.Resolve<IVipService>();
            var bus = container.Resolve<IMessageBus>();
            var updates = new BlockingCollection<AuthorityUpdate>();
            var vipUpdate = new TaskCompletionSource<bool>();
            bus.Subscre<AuthorityUpdate>(updates.Add, 1);
            bus.Subscre<VipUpdate>(e => vipUpdate.TrySetResult(true), 1);

            LoginTests.OpenLoginBrowser(container, "http://assistant.example/api/account/signin?userName=Bo&phone=13900000000");
            var unpaid = NextRights(updates);
            // An unpaid account gets exactly these three rights, and all of them are false.
            Assert.Equal(new SortedSet<string> { ServiceKeys.VIP, AuthorityKeys.DouyinStreamCode, AuthorityKeys.TaobaoReplay }, unpaid.Keys);
            Assert.DoesNotContain(true, unpaid.Values);
            await vipUpdate.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("Bo", vipService.GetUserInfo().NickName);
            // Before paying, the taobao membership has 0 days left.
            Assert.Equal(0, vipService.GetVipInfo("taobao").RemainDays);

            standIn.Server.MarkPaid(vipService.GetUserInfo().Id, "V009");
            // The refresh must send three new updates, all true, and fill in the remaining days
            // from the server.
            bus.Publish(new RefreshAuthority());
            Assert.DoesNotContain(false, NextRights(updates).Values);
            Assert.Equal(AssistantServer.AssistantServer.MembershipDays, vipService.GetVipInfo("taobao").RemainDays);
            Assert.Equal(AssistantServer.AssistantServer.MembershipDays, vipService.GetVipInfo("douyin").RemainDays);
        }

        [Fact]
        public async Task ThePaidResultClosesTheChargeAndRefreshesAuthority()
        {
            using var standIn = new StandInServer();
            using var container = AppBuilder.Build("Calabash", "draleno");
            var bus = container.Resolve<IMessageBus>();
            var selected = new TaskCompletionSource<string>();
            var success = new TaskCompletionSource<bool>();
            var refresh = new TaskCompletionSource<bool>();
            bus.Subscre<ChargeGoodsSelected>(e => selected.TrySetResult(e.Url), 1);
            bus.Subscre<ChargeGoodsSuccess>(e => success.TrySetResult(true), 1);
            bus.Subscre<RefreshAuthority>(e => refresh.TrySetResult(true), 1);

            var signIn = new ChromiumWebClient();
            var signedIn = new LoadHandler();
            signIn.SetCefLoadHandler(signedIn);
            // A plain browser without the charge handlers signs in first, so the charge pages
            // below share its session in the global cookie context.
            CefBrowserHost.CreateBrowser(CefWindowInfo.Create(), signIn, new CefBrowserSettings(), "http://assistant.example/api/account/signin?userName=Cy&phone=13700000000");
            await signedIn.Loaded.Task.WaitAsync(TimeSpan.FromSeconds(10));

            // Each browser wired as the charge window wires its own.
            var chargeService = container.Resolve<IChargeService>();
            // Each charge page gets its own client, with handlers taken from the charge service.
            void OpenChargeBrowser(string url)
            {
                var client = new ChromiumWebClient();
                client.SetCefRequestHandler(chargeService.GetWebHandler() as CefRequestHandler);
                client.SetCefLoadHandler(chargeService.GetLoadHandler() as CefLoadHandler);
                CefBrowserHost.CreateBrowser(CefWindowInfo.Create(), client, new CefBrowserSettings(), url);
            }
            OpenChargeBrowser("http://assistant.example/api/store?productId=V008&agentId=A7");
            var payUrl = await selected.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // The order id is whatever follows "orderId=" in the pay URL published on
            // ChargeGoodsSelected.
            var orderId = payUrl.Split("orderId=")[1];

            // The paid page for an order the server has not yet paid must raise nothing within 500
            // ms.
            OpenChargeBrowser("http://assistant.example/api/store/paid?orderId=" + orderId);
            await Task.Delay(500);
            Assert.False(success.Task.IsCompleted || refresh.Task.IsCompleted);

            standIn.Server.PayOrder(orderId);
            // After the server pays the order, the same page must raise both ChargeGoodsSuccess
            // and RefreshAuthority.
            OpenChargeBrowser("http://assistant.example/api/store/paid?orderId=" + orderId);
            await success.Task.WaitAsync(TimeSpan.FromSeconds(10));
            await refresh.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }
    }
}
