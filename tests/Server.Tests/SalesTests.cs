using System.Net;
using System.Text.Json.Nodes;

using Gizmo.DAL.Entities;
using Gizmo.PaymentProviders;

using Microsoft.Extensions.Configuration;

using PaymentGateways;

using ServerService;

namespace Server.Tests;

/// <summary>
/// Web jobs: shifts, registers, catalogue, stock, orders, invoices, deposits, online payments, points, billing.
/// </summary>
[Collection(WebCollection.Name)]
public sealed class SalesTests(WebFixture web)
{
    [Fact]
    public async Task Shift_started_on_a_register_keeps_its_start_cash_and_ends()
    {
        int registerId = await CreateRegisterAsync();
        int shiftId = (await web.PostAsync("api/v2/operators/current/shift/start", new { RegisterId = registerId, StartCash = 125.50m })).Int("id");
        try
        {
            Assert.Equal(registerId, (await web.GetAsync("api/v2/operators/current/shift/active")).Int("registerId"));
            // The operator's current register is the one the token names, before the register of the active shift.
            Assert.Equal(web.RegisterId, (await web.GetAsync("api/v2/operators/current/registers/current")).Int("id"));
            Assert.Equal(125.50m, (await web.GetAsync($"api/v2/shift/{shiftId}")).Dec("startCash"));
            // The expected drawer totals count the shift's payments and pay-ins/outs, not the start cash.
            Assert.Equal(0m, (await web.GetAsync("api/v2/operators/current/shift/active/expected")).Dec("expectedTotal"));
        }
        finally
        {
            await web.PostAsync("api/v2/operators/current/shift/active/end", new { Counts = Array.Empty<object>() });
        }
        Assert.False((await web.GetAsync($"api/v2/shift/{shiftId}")).Bool("isActive"));
    }

    [Fact]
    public async Task Register_update_reads_back()
    {
        int id = await CreateRegisterAsync();
        var register = await web.GetAsync($"api/v2/registers/{id}");
        register["name"] = "Front desk";
        await web.PutAsync("api/v2/registers", register);

        Assert.Equal("Front desk", (await web.GetAsync($"api/v2/registers/{id}")).Str("name"));
        await web.DeleteAsync($"api/v2/registers/{id}");
        Assert.True((await web.GetAsync($"api/v2/registers/{id}")).Bool("isDeleted"));
        // Updating a deleted register keeps it deleted; only the undelete route brings it back.
        register["name"] = "Back desk";
        await web.PutAsync("api/v2/registers", register);
        Assert.True((await web.GetAsync($"api/v2/registers/{id}")).Bool("isDeleted"));
        await web.PutAsync($"api/v2/registers/{id}");
        Assert.False((await web.GetAsync($"api/v2/registers/{id}")).Bool("isDeleted"));
        Assert.NotNull((await web.GetAsync("api/v2/registertransactions")).Items());
    }

    [Fact]
    public async Task Product_keeps_group_price_tax_and_member_price_and_sells_in_a_bundle()
    {
        int groupId = await CreateProductGroupAsync();
        int taxId = (await web.PostAsync("api/v2/taxes", new { Name = WebFixture.Unique("vat"), Value = 20m })).Int("id");
        int productId = await CreateProductAsync(groupId, 4.5m);
        int userGroupId = await DefaultUserGroupAsync();
        await web.PostAsync($"api/v2/products/{productId}/userprices", new { UserGroupId = userGroupId, Price = 3.5m, IsEnabled = true });

        var product = await web.GetAsync($"api/v2/products/{productId}");
        Assert.Equal(groupId, product.Int("productGroupId"));
        Assert.Equal(4.5m, product.Dec("price"));
        Assert.Equal(20m, (await web.GetAsync($"api/v2/taxes/{taxId}")).Dec("value"));
        Assert.Contains((await web.GetAsync($"api/v2/products/{productId}/userprices")).Items(), price => price.Dec("price") == 3.5m && price.Int("userGroupId") == userGroupId);
        Assert.Equal(product.Str("name"), (await web.GetAsync($"api/products/{productId}")).Str("name"));
        // The member price, created enabled, prices a sale to a member of the group.
        int userId = await web.CreateMemberAsync();
        Assert.Equal(7m, (await web.PostAsync($"api/users/{userId}/order/{productId}/2/invoice/payment/-1")).Dec("total"));

        // A time product is created beside the others.
        int timeId = (await web.PostAsync("api/v2/products", new { Name = WebFixture.Unique("hour"), ProductGroupId = groupId, Price = 3m, ProductType = 2, TimeProduct = new { Minutes = 60 } })).Int("id");
        Assert.Equal(60, (await web.GetAsync($"api/v2/products/{timeId}"))["timeProduct"].Int("minutes"));
        // A time product's rule moved onto a host group that another of its rules already disallows is refused.
        int firstHostGroupId = (await web.PostAsync("api/v2/hostgroups", new { Name = WebFixture.Unique("hg") })).Int("id");
        int secondHostGroupId = (await web.PostAsync("api/v2/hostgroups", new { Name = WebFixture.Unique("hg") })).Int("id");
        await web.PostAsync($"api/v2/products/time/{timeId}/disallowedhostgroups", new { HostGroupId = firstHostGroupId, IsDisallowed = true });
        int ruleId = (await web.PostAsync($"api/v2/products/time/{timeId}/disallowedhostgroups", new { HostGroupId = secondHostGroupId, IsDisallowed = true })).Int("id");
        var (moved, _) = await WebFixture.SendRawAsync(web.Http, HttpMethod.Put, "api/v2/products/time/disallowedhostgroups", new { Id = ruleId, TimeProductId = timeId, HostGroupId = firstHostGroupId, IsDisallowed = true });
        Assert.True((int)moved >= 400, $"moved rule: {(int)moved}");

        // A bundle of the product and a second one sells; the invoice links the two bundled lines to the bundle's line.
        int bundleId = (await web.PostAsync("api/v2/products", new { Name = WebFixture.Unique("bundle"), ProductGroupId = groupId, Price = 9m, ProductType = 4, Bundle = new { } })).Int("id");
        foreach (int bundled in new[] { productId, await CreateProductAsync(groupId, 2m) })
            await web.PostAsync($"api/v2/products/bundle/{bundleId}/bundledproducts", new { ProductId = bundled, Quantity = 1, UnitPrice = 4.5m });
        var lines = (await web.GetAsync($"api/v2/invoices/{(await web.PostAsync($"api/users/{userId}/order/{bundleId}/1/invoice/payment/-1")).Int("id")}"))["invoiceLines"].AsArray();
        int bundleLineId = lines.Single(line => line["bundleLineId"] == null).Int("id");
        Assert.Equal(2, lines.Count(line => line["bundleLineId"]?.GetValue<int>() == bundleLineId));
    }

    [Fact]
    public async Task Stock_add_remove_and_set_change_the_level()
    {
        int productId = await CreateProductAsync(await CreateProductGroupAsync(), 1m, enableStock: true);

        await web.PutAsync($"api/stock/{productId}/10");
        await web.DeleteAsync($"api/stock/{productId}/3");
        Assert.Equal(7m, (await web.GetAsync($"api/stock/{productId}")).GetValue<decimal>());

        await web.PostAsync($"api/stock/{productId}/2");
        Assert.Equal(2m, (await web.GetAsync($"api/stock/{productId}")).GetValue<decimal>());

        // A stock-enabled bundle of 2 of the product has stock for one bundle, also on a listed page that holds only the bundle.
        string bundleName = WebFixture.Unique("bundle");
        int bundleId = (await web.PostAsync("api/v2/products", new { Name = bundleName, ProductGroupId = await CreateProductGroupAsync(), Price = 2m, ProductType = 4, Bundle = new { }, EnableStock = true })).Int("id");
        await web.PostAsync($"api/v2/products/bundle/{bundleId}/bundledproducts", new { ProductId = productId, Quantity = 2, UnitPrice = 1m });
        Assert.Equal(1m, (await web.GetAsync($"api/v2/productsstock?Query={bundleName}&PageSize=10")).Items().Single(item => item.Int("id") == bundleId).Dec("onHand"));
        // With stock decreased on order, the 2 on hand still make the bundle available once.
        using (var cx = Service.Current.GetDbNonProxyContext())
        {
            foreach (var product in cx.Products.Where(product => product.Id == productId || product.Id == bundleId))
                product.StockOptions |= SharedLib.StockOptionType.DecreaseStock;
            cx.SaveChanges();
            var orders = (Gizmo.Server.Services.Repositories.UserOrdersService)Service.Current.ServiceProvider.GetService(typeof(Gizmo.Server.Services.Repositories.IUserOrdersService));
            Assert.Equal(1m, await orders.GetDefaultProductOrderAmount(cx, bundleId, default));
            Assert.True((await orders.GetUserProductAvailabilityCheckResult(cx, bundleId, default)).IsAvailable);
        }
    }

    [Fact]
    public async Task Sold_product_is_invoiced_paid_and_voided()
    {
        int userId = await web.CreateMemberAsync();
        int productId = await CreateProductAsync(await CreateProductGroupAsync(), 6m, enableStock: true);
        await web.PutAsync($"api/stock/{productId}/38");

        var invoice = await web.PostAsync($"api/users/{userId}/order/{productId}/8/invoice/payment/-1");
        int invoiceId = invoice.Int("id");
        var order = await web.GetAsync($"api/v2/orders/{invoice.Int("productOrderId")}");
        Assert.Equal(48m, order.Dec("total"));
        Assert.Equal(userId, order.Int("userId"));
        // The sale lowers the stock level by what was sold.
        Assert.Equal(30m, (await web.GetAsync($"api/stock/{productId}")).GetValue<decimal>());

        // The sale route pays the invoice at once with the payment method it names.
        var paid = await web.GetAsync($"api/v2/invoices/{invoiceId}");
        Assert.Equal(0m, paid.Dec("outstanding"));
        Assert.Equal(2, paid.Int("status"));
        // The invoice summary names the invoice and its user.
        var summary = await web.GetAsync($"api/invoices/{invoiceId}");
        Assert.Equal(invoiceId, summary.Int("id"));
        Assert.Equal(userId, summary.Int("userId"));

        await web.PutAsync($"api/v2/invoices/{invoiceId}/void", new { RefundMethodId = -1 });
        Assert.True((await web.GetAsync($"api/v2/invoices/{invoiceId}")).Bool("isVoided"));

        // Time sold for money answers with its invoice, paid at once.
        var timeInvoice = await web.PostAsync($"api/users/{userId}/order/time/money/5/invoice/payment/-1");
        Assert.Equal(5m, timeInvoice.Dec("total"));
        Assert.Equal(0m, (await web.GetAsync($"api/v2/invoices/{timeInvoice.Int("id")}")).Dec("outstanding"));

        // A client's order of the product, from the host the member is logged in at, is saved to wait for staff, and the client is told it is on hold.
        int hostId = (await web.PostAsync("api/v2/hosts", new { Name = WebFixture.Unique("pc"), Number = Random.Shared.Next(100000, 200000), HostComputer = new { MacAddress = WebFixture.UniqueMac() } })).Int("id");
        await web.PostAsync("api/v2/deposittransactions", new { UserId = userId, Amount = 10m, Type = 0, PaymentMethodId = -1 });
        Assert.Equal(0, (await web.PostAsync($"api/users/{userId}/login/{hostId}")).GetValue<int>());
        try
        {
            var clientOrder = Service.Current.ProductOrderCreate(userId, new ClientProductOrder { Entries = { new ClientProductOrderEntry { ProductId = productId, Quantity = 1 } } }, null);
            Assert.Equal(Gizmo.Web.Api.Models.OrderResult.OnHold, clientOrder.Result);
        }
        finally
        {
            await web.PostAsync($"api/users/{userId}/logout");
        }
    }

    [Fact]
    public async Task Deposit_and_withdrawal_change_the_balance()
    {
        int userId = await web.CreateMemberAsync();

        await web.PostAsync("api/v2/deposittransactions", new { UserId = userId, Amount = 20m, Type = 0, PaymentMethodId = -1 });
        await web.DeleteAsync($"api/users/{userId}/deposit/5");

        Assert.Equal(15m, (await web.GetAsync($"api/users/{userId}/balance")).Dec("deposits"));
        Assert.Contains((await web.GetAsync($"api/v2/deposittransactions?userId={userId}")).Items(), trx => trx.Dec("amount") == 20m);
    }

    [Fact]
    public async Task Online_deposit_needs_a_provider_and_is_booked_when_the_gateway_reports_it_paid()
    {
        Assert.Contains((await web.GetAsync("api/v2/paymentproviders")).Items(), provider => provider.Str("guid") == ProviderGuids.Kaspi);
        int userId = await web.CreateMemberAsync();

        int plainMethodId = (await web.PostAsync("api/v2/paymentmethods", new { Name = WebFixture.Unique("online"), IsEnabled = true, AvailableInClient = true })).Int("id");
        var (status, body) = await WebFixture.SendRawAsync(web.Http, HttpMethod.Post, "api/v2/paymentintent/deposit", new { UserId = userId, Amount = 10m, PaymentMethodId = plainMethodId });
        Assert.Equal(HttpStatusCode.BadRequest, status);
        Assert.Contains("provider", body.Str("message"));

        // The gateway calls back on the server's Kaspi route; the setting Kaspi:ApiUrl (service.json) points the provider at the gateway.
        await using var gateway = await PaymentGatewayStandIn.StartAsync(new PaymentGatewayAccounts { CallbackUrls = { ["kaspi"] = new Uri(web.Http.BaseAddress, "api/payments/kaspi").ToString() } });
        ((IConfiguration)Service.Current.ServiceProvider.GetService(typeof(IConfiguration)))["Kaspi:ApiUrl"] = gateway.BaseUrl;
        // The provider is given to a payment method as the manager adds it.
        var method = new PaymentMethod { Name = WebFixture.Unique("kaspi"), IsEnabled = true, IsClient = true, PaymentProvider = ProviderGuids.KaspiGuid };
        Service.Current.PaymentMethodAdd(method);

        // A gateway that refuses the payment gives an error, not an intent without a payment address.
        await web.PutAsync($"api/v2/paymentproviders/{ProviderGuids.Kaspi}/options", new Dictionary<string, string> { ["SERVICE_ID"] = "unknown-service", ["REFERER_HOST"] = "club.test.example" });
        Assert.NotEqual(HttpStatusCode.OK, (await WebFixture.SendRawAsync(web.Http, HttpMethod.Post, "api/v2/paymentintent/deposit", new { UserId = userId, Amount = 10m, PaymentMethodId = method.Id })).Item1);
        await web.PutAsync($"api/v2/paymentproviders/{ProviderGuids.Kaspi}/options", new Dictionary<string, string> { ["SERVICE_ID"] = "kaspi-service", ["REFERER_HOST"] = "club.test.example" });

        // Two intents in a row, each booked by its own callback.
        var intents = new[] { await web.PostAsync("api/v2/paymentintent/deposit", new { UserId = userId, Amount = 10m, PaymentMethodId = method.Id }), await web.PostAsync("api/v2/paymentintent/deposit", new { UserId = userId, Amount = 5m, PaymentMethodId = method.Id }) };
        Assert.Equal(0m, (await web.GetAsync($"api/users/{userId}/balance")).Dec("deposits"));

        foreach (var intent in intents)
        {
            var callback = await gateway.MarkPaidAsync(intent.Str("paymentUrl"));
            Assert.True(callback.Accepted, callback.Body);
        }
        Assert.Equal(15m, (await web.GetAsync($"api/users/{userId}/balance")).Dec("deposits"));
    }

    [Fact]
    public async Task Stripe_Tinkoff_PaySelection_and_OPay_callbacks_on_their_routes_book_the_deposit_once()
    {
        var accounts = new PaymentGatewayAccounts { StripeApiVersion = Stripe.StripeConfiguration.ApiVersion };
        await using var gateway = await PaymentGatewayStandIn.StartAsync(accounts);
        var configuration = (IConfiguration)Service.Current.ServiceProvider.GetService(typeof(IConfiguration));
        int userId = await web.CreateMemberAsync();
        (string Section, Guid Provider, string ApiPath, Dictionary<string, string> Options)[] providers =
        [
            ("Stripe", ProviderGuids.StripeGuid, "stripe", new() { ["SECRET_KEY"] = accounts.StripeSecretKey, ["WEB_HOOK_SECRET_KEY"] = accounts.StripeWebhookSecret }),
            ("Tinkoff", ProviderGuids.TinkoffGuid, "", new() { ["TERMINAL_ID"] = accounts.TinkoffTerminalKey, ["PASSWORD"] = accounts.TinkoffPassword }),
            ("PaySelection", ProviderGuids.PaySelectionGuid, "", new() { ["SITE_ID"] = accounts.PaySelectionSiteId, ["SECRET_KEY"] = accounts.PaySelectionSecretKey }),
            ("OPay", ProviderGuids.OPayGuid, "opay/api/v1/international/", new() { ["PUBLIC_KEY"] = accounts.OPayPublicKey, ["PRIVATE_KEY"] = accounts.OPayPrivateKey, ["MERCHANT_ID"] = accounts.OPayMerchantId }),
        ];
        decimal booked = 0m;
        foreach (var (section, provider, apiPath, options) in providers)
        {
            // Each gateway calls back on the server's route /api/payments/<provider>.
            accounts.CallbackUrls[section.ToLowerInvariant()] = new Uri(web.Http.BaseAddress, "api/payments/" + section.ToLowerInvariant()).ToString();
            configuration[section + ":ApiUrl"] = gateway.BaseUrl + apiPath;
            await web.PutAsync($"api/v2/paymentproviders/{provider}/options", options);
            var method = new PaymentMethod { Name = WebFixture.Unique(section), IsEnabled = true, IsClient = true, PaymentProvider = provider };
            Service.Current.PaymentMethodAdd(method);

            var intent = await web.PostAsync("api/v2/paymentintent/deposit", new { UserId = userId, Amount = 10m, PaymentMethodId = method.Id });
            Assert.Equal(booked, (await web.GetAsync($"api/users/{userId}/balance")).Dec("deposits"));

            var callback = await gateway.MarkPaidAsync(intent.Str("paymentUrl"));
            Assert.True(callback.Accepted, section + ": " + callback.StatusCode + " " + callback.Body);
            booked += 10m;
            Assert.Equal(booked, (await web.GetAsync($"api/users/{userId}/balance")).Dec("deposits"));
        }
    }

    [Fact]
    public async Task Points_awarded_and_redeemed_give_the_balance()
    {
        int userId = await web.CreateMemberAsync();

        await web.PutAsync($"api/users/{userId}/points/50");
        await web.PostAsync("api/v2/pointstransactions", new { UserId = userId, Amount = 20, Type = 3 });

        Assert.Equal(30, (await web.GetAsync($"api/users/{userId}/points")).GetValue<int>());

        // A sale awards 3 points a unit; its void takes back exactly that award, for each member.
        int productId = (await web.PostAsync("api/v2/products", new { Name = WebFixture.Unique("prod"), ProductGroupId = await CreateProductGroupAsync(), Price = 1m, ProductType = 1, Points = 3 })).Int("id");
        int otherId = await web.CreateMemberAsync();
        await web.PutAsync($"api/users/{otherId}/points/4");
        foreach (var (member, quantity, before) in new[] { (userId, 2, 30), (otherId, 4, 4) })
        {
            int invoiceId = (await web.PostAsync($"api/users/{member}/order/{productId}/{quantity}/invoice/payment/-1")).Int("id");
            Assert.Equal(before + 3 * quantity, (await web.GetAsync($"api/users/{member}/points")).GetValue<int>());
            await web.PutAsync($"api/v2/invoices/{invoiceId}/void", new { RefundMethodId = -1 });
            Assert.Equal(before, (await web.GetAsync($"api/users/{member}/points")).GetValue<int>());
        }

        // Only redemptions count as redeemed, not the points a void took back.
        Assert.Equal(20m, (await web.GetAsync($"api/reports/users/{userId}/general")).Dec("totalPointsRedeemed"));
        Assert.Equal(0m, (await web.GetAsync($"api/reports/users/{otherId}/general")).Dec("totalPointsRedeemed"));

        // A void gives a points payment back, also when fewer points are left than it took.
        int pointsProductId = (await web.PostAsync("api/v2/products", new { Name = WebFixture.Unique("prod"), ProductGroupId = await CreateProductGroupAsync(), Price = 1m, ProductType = 1, PointsPrice = 8 })).Int("id");
        await web.PutAsync($"api/users/{otherId}/points/6");
        int paidId = (await web.PostAsync($"api/users/{otherId}/order/{pointsProductId}/1/invoice/payment/-4")).Int("id");
        Assert.Equal(2, (await web.GetAsync($"api/users/{otherId}/points")).GetValue<int>());
        await web.PutAsync($"api/v2/invoices/{paidId}/void", new { RefundMethodId = -1 });
        Assert.Equal(10, (await web.GetAsync($"api/users/{otherId}/points")).GetValue<int>());
        var types = (await web.GetAsync($"api/v2/pointstransactions?UserId={otherId}")).Items().Select(row => (SharedLib.LoyalityPointsTransactionType)row.Int("type")).ToList();
        Assert.Contains(SharedLib.LoyalityPointsTransactionType.INVOICE_VOID, types);
        Assert.Contains(SharedLib.LoyalityPointsTransactionType.REFUND, types);
    }

    [Fact]
    public async Task Billing_profile_keeps_its_rates_and_prices_time()
    {
        string name = WebFixture.Unique("bp");
        int id = (await web.PostAsync("api/v2/billingprofiles", new { Name = name, DefaultRate = new { Rate = 6m, ChargeEvery = 1 } })).Int("id");
        await web.PostAsync($"api/v2/billingprofiles/{id}/rates", new { Rate = 3m, ChargeEvery = 1, StartFee = 1m });

        var profile = await web.GetAsync($"api/v2/billingprofiles/{id}");
        Assert.Equal(name, profile.Str("name"));
        Assert.Contains((await web.GetAsync($"api/v2/billingprofiles/{id}/rates")).Items(), rate => rate.Dec("rate") == 3m && rate.Dec("startFee") == 1m);

        // The default group's default profile charges 1 per hour: an hour costs 1.
        int userId = await web.CreateMemberAsync();
        Assert.Equal(1m, (await web.GetAsync($"api/users/{userId}/time/60/money")).GetValue<decimal>());

        // A member with 1 on a rate of 6 per hour whose first 5 minutes are free has 10 + 5 minutes.
        int graceId = (await web.PostAsync("api/v2/billingprofiles", new { Name = WebFixture.Unique("bp"), DefaultRate = new { Rate = 6m, ChargeEvery = 1, ChargeAfter = 5 } })).Int("id");
        int groupId = (await web.PostAsync("api/v2/usergroups", new { Name = WebFixture.Unique("ug"), BillingProfileId = graceId, PointsMoneyRatio = 1m, PointsTimeRatio = 1m })).Int("id");
        int graceUserId = (await web.PostAsync("api/v2/users", new { Username = WebFixture.Unique("member"), Password = "secret1", UserGroupId = groupId })).Int("id");
        await web.PostAsync("api/v2/deposittransactions", new { UserId = graceUserId, Amount = 1m, Type = 0, PaymentMethodId = -1 });
        Assert.Equal(15, (await web.GetAsync($"api/v2/users/{graceUserId}/userusagetime")).AsArray().Single().Int("usableMinutes"));
    }

    private async Task<int> CreateRegisterAsync() =>
        (await web.PostAsync("api/v2/registers", new { Name = WebFixture.Unique("reg"), Number = Random.Shared.Next(1000, 100000), MacAddress = WebFixture.UniqueMac() })).Int("id");

    private async Task<int> CreateProductGroupAsync() =>
        (await web.PostAsync("api/v2/productgroups", new { Name = WebFixture.Unique("pg") })).Int("id");

    private async Task<int> CreateProductAsync(int groupId, decimal price, bool enableStock = false) =>
        (await web.PostAsync("api/v2/products", new { Name = WebFixture.Unique("prod"), ProductGroupId = groupId, Price = price, ProductType = 1, EnableStock = enableStock })).Int("id");

    private async Task<int> DefaultUserGroupAsync() =>
        (await web.GetAsync("api/v2/usergroups")).Items().First(group => group.Bool("isDefault")).Int("id");
}
