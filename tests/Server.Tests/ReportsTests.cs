using System.Net;
using System.Text.Json.Nodes;

using ServerService;

namespace Server.Tests;

/// <summary>
/// Reports (JSON API, HTML pages and PDF export) read back from the started server for deposits the
/// tests make, and the pages' view rendering.
/// </summary>
[Collection(WebCollection.Name)]
public class ReportsTests
{
    private readonly WebFixture _web;

    public ReportsTests(WebFixture web)
    {
        _web = web;
    }

    // FinancialReportType 1 (Everyone) lists deposits per payment method and distinct amount.
    private static string Today(string from = null) =>
        $"FinancialReportType=1&DateFrom={from ?? DateTime.Today.ToString("yyyy-MM-dd")}&DateTo={DateTime.Today.AddDays(1):yyyy-MM-dd}";

    /// <summary>Tops up a new member's deposit in cash (payment method -1).</summary>
    private async Task TopUpAsync(decimal amount)
    {
        int userId = await _web.CreateMemberAsync();
        await _web.PostAsync("api/v2/deposittransactions", new { UserId = userId, Amount = amount, PaymentMethodId = -1, Type = 0 });
    }

    /// <summary>A client signed in as the operator through the cookie login of the report pages.</summary>
    private async Task<HttpClient> SignInAsync()
    {
        var client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = _web.Anonymous.BaseAddress };
        using var response = await client.PostAsync("auth", new FormUrlEncodedContent(new Dictionary<string, string> { ["Username"] = "admin", ["Password"] = "admin" }));
        Assert.True(response.IsSuccessStatusCode, $"sign-in: {(int)response.StatusCode}");
        return client;
    }

    [Fact]
    public async Task Financial_report_as_json_lists_a_cash_top_up()
    {
        await TopUpAsync(31.17m);

        var report = await _web.GetAsync("api/reports/financial?" + Today());

        var row = report["deposits"].AsArray().Single(d => d["paymentMethodId"].GetValue<int>() == -1 && d["amount"].GetValue<decimal>() == 31.17m);
        Assert.Equal(1, row["quantity"].GetValue<int>());
        Assert.Equal(31.17m, row["total"].GetValue<decimal>());
    }

    [Fact]
    public async Task Financial_report_page_shows_a_cash_top_up()
    {
        await TopUpAsync(32.27m);
        using var client = await SignInAsync();

        string html = await client.GetStringAsync("reports/FinancialReport?" + Today());

        Assert.Contains("<h1>Financial report</h1>", html);
        Assert.Contains("<td>32.27</td>", html);
    }

    [Fact]
    public async Task Financial_report_exports_to_pdf()
    {
        await TopUpAsync(33.37m);
        using var client = await SignInAsync();

        using var response = await client.GetAsync("reports/FinancialReport?Pdf=true&" + Today());
        byte[] pdf = await response.Content.ReadAsByteArrayAsync();

        Assert.Equal("application/pdf", response.Content.Headers.ContentType?.MediaType);
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(pdf, 0, 4));
    }

    [Fact]
    public async Task Products_and_invoices_reports_list_a_sale_as_json_and_their_pages_answer()
    {
        int userId = await _web.CreateMemberAsync(), otherId = await _web.CreateMemberAsync();
        int groupId = (await _web.PostAsync("api/v2/productgroups", new { Name = WebFixture.Unique("pg") })).Int("id");
        string name = WebFixture.Unique("prod");
        int productId = (await _web.PostAsync("api/v2/products", new { Name = name, ProductGroupId = groupId, Price = 2.5m, ProductType = 1, Points = 5, EnableStock = true })).Int("id");
        var sale = await _web.PostAsync($"api/users/{userId}/order/{productId}/1/invoice/payment/-1");
        await _web.PostAsync($"api/users/{otherId}/order/{productId}/2/invoice/payment/-1");
        int invoiceId = sale.Int("id"), operatorId = sale.Int("createdById");
        string range = $"DateFrom={DateTime.Today:yyyy-MM-dd}&DateTo={DateTime.Today.AddDays(1):yyyy-MM-dd}";

        var products = (await _web.GetAsync("api/reports/products?BusinessDayStart=00:00&" + range))["products"].AsArray();
        Assert.Equal(3m, products.Single(product => product.Int("id") == productId).Dec("stockSalesTotalChange"));
        Assert.Contains((await _web.GetAsync("api/reports/invoiceslog?" + range))["invoices"].AsArray(), invoice => invoice.Int("invoiceId") == invoiceId);
        Assert.Equal(invoiceId, (await _web.GetAsync($"api/reports/invoice/{invoiceId}?" + range))["invoice"].Int("invoiceId"));
        Assert.Equal(productId, (await _web.GetAsync($"api/reports/product/{productId}?BusinessDayStart=00:00&" + range)).Int("id"));
        Assert.Equal(userId, (await _web.GetAsync($"api/reports/user/{userId}?" + range))["user"].Int("id"));
        Assert.Equal(operatorId, (await _web.GetAsync($"api/reports/financial/operator/{operatorId}?" + Today())).Int("operatorId"));

        // Each member's spending, earned points (5 a unit) and general totals.
        var spending = (await _web.GetAsync("api/reports/users/spending")).AsArray();
        var earning = (await _web.GetAsync("api/reports/users/points/earning")).AsArray();
        foreach (var (id, spent) in new[] { (userId, 2.5m), (otherId, 5m) })
        {
            Assert.Equal(spent, spending.Single(user => user.Int("userId") == id).Dec("cash"));
            Assert.Equal((int)(spent * 2), earning.Single(user => user.Int("userId") == id).Int("pointsAward"));
            Assert.Equal(spent, (await _web.GetAsync($"api/reports/users/{id}/general")).Dec("totalSpent"));
        }

        using var client = await SignInAsync();
        Assert.Contains(name, await client.GetStringAsync("reports/ProductsReport?" + range));
        Assert.Contains("<h1>Transactions log</h1>", await client.GetStringAsync("reports/TransactionsLogReport?" + range));
    }

    [Fact]
    public async Task Z_log_numbers_a_day_the_same_whatever_day_the_range_starts()
    {
        // Two top-ups moved back to a 1 December and the 1 January after it.
        int year = DateTime.Today.Year - 1;
        await TopUpAsync(34.47m);
        await TopUpAsync(34.57m);
        using (var cx = Service.Current.GetDbNonProxyContext())
        {
            var topUps = cx.DepositTransactions.OrderByDescending(t => t.Id).Take(2).ToList();
            topUps[0].CreatedTime = new DateTime(year, 1, 1, 12, 0, 0);
            topUps[1].CreatedTime = new DateTime(year - 1, 12, 1, 12, 0, 0);
            cx.SaveChanges();
        }

        foreach (string from in new[] { $"{year}-01-01", $"{year - 1}-12-01" })
            Assert.Equal(1, (await _web.GetAsync($"api/reports/zlog?DateFrom={from}&DateTo={year}-01-02"))["zs"].AsArray().Last().Int("zId"));
    }

    [Fact]
    public async Task Member_registration_page_renders()
    {
        string html = await _web.Anonymous.GetStringAsync("memberregistration");

        Assert.Contains("<h1>Registration", html);
    }

    [Fact]
    public async Task Report_page_refuses_a_range_that_ends_before_it_starts()
    {
        using var client = await SignInAsync();

        string html = await client.GetStringAsync("reports/FinancialReport?" + Today(DateTime.Today.AddDays(2).ToString("yyyy-MM-dd")));

        Assert.Contains("Invalid Dates!", html);
    }

    [Fact]
    public async Task Report_page_sends_an_anonymous_caller_to_the_sign_in()
    {
        using var response = await _web.Anonymous.GetAsync("reports/FinancialReport?" + Today());

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("/auth", response.RequestMessage.RequestUri.AbsolutePath);
        Assert.DoesNotContain("Financial report", await response.Content.ReadAsStringAsync());
    }
}
