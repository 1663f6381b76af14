using System.Net.Http.Json;
using System.Text.Json.Nodes;

using Gizmo.Server.Web.Hubs;

using Microsoft.Extensions.DependencyInjection;

using ServerService;

namespace Server.Tests;

/// <summary>
/// Fiscal printing: the server asks the companion program on /api/companion, which prints on the KKM server.
/// </summary>
[Collection(WebCollection.Name)]
public sealed class CompanionTests(WebFixture web)
{
    [Fact]
    public async Task Shift_start_and_end_print_through_the_companion()
    {
        await using var kkm = KkmServer.KkmServerStandIn.Create([], "http://127.0.0.1:0");
        await kkm.StartAsync();
        using var kkmHttp = new HttpClient { BaseAddress = new Uri(kkm.Urls.First() + "/") };
        var settings = Path.GetTempFileName();
        File.WriteAllText(settings, "{\"FiscalPrinter\": {\"PrinterType\": \"Kkm\"}}");
        using var companion = Gizmo.Companion.Program.CreateHost(
        [
            "--settings", settings,
            "--Companion:ServerUrl", web.Http.BaseAddress.ToString(),
            "--Companion:CompanionId", Guid.NewGuid().ToString(),
            "--KkmServer:Url", kkmHttp.BaseAddress.ToString(),
        ]);
        await companion.StartAsync();

        // As the manager program saves the settings: service.json is rewritten and read back by the options.
        var configuration = Service.Current.ConfigurationGet();
        configuration.Global.Financial.EnableFiscalPrinter = true;
        Service.Current.ConfigurationSet(configuration);
        var hub = Service.Current.ServiceProvider.GetRequiredService<CompanionHubRequestHandler>();
        try
        {
            for (int i = 0; i < 100 && (!Service.Current.FinancialConfiguration.EnableFiscalPrinter || hub.ConnectedClients.Count == 0); i++)
                await Task.Delay(100);

            int registerId = (await web.PostAsync("api/v2/registers", new { Name = WebFixture.Unique("Fiscal"), Number = 7, MacAddress = WebFixture.UniqueMac() })).Int("id");
            await web.PostAsync("api/v2/operators/current/shift/start", new { RegisterId = registerId, StartCash = 0 });
            var opened = await KkmDataAsync(kkmHttp);
            // With a tax system set, a paid sale stays paid and the outcome of its receipt is kept on the invoice.
            configuration.Global.Financial.GlobalTaxSystem = SharedLib.GlobalTaxSystems.Ru54Fz;
            Service.Current.ConfigurationSet(configuration);
            for (int i = 0; i < 100 && Service.Current.FinancialConfiguration.GlobalTaxSystem == SharedLib.GlobalTaxSystems.None; i++)
                await Task.Delay(100);
            int groupId = (await web.PostAsync("api/v2/productgroups", new { Name = WebFixture.Unique("pg") })).Int("id");
            int productId = (await web.PostAsync("api/v2/products", new { Name = WebFixture.Unique("prod"), ProductGroupId = groupId, Price = 6m, ProductType = 1 })).Int("id");
            int invoiceId = (await web.PostAsync($"api/users/{await web.CreateMemberAsync()}/order/{productId}/2/invoice/payment/-1")).Int("id");
            using (var cx = Service.Current.GetDbNonProxyContext())
                Assert.NotNull(cx.Invoices.Find(invoiceId).SaleFiscalReceiptStatus);
            await web.PostAsync("api/v2/operators/current/shift/active/end", new { Counts = Array.Empty<object>() });
            var closed = await KkmDataAsync(kkmHttp);

            Assert.Equal((2, 1, 1), (opened["Info"].Int("SessionState"), opened.Int("SessionNumber"), opened.Int("CheckNumber")));
            Assert.Equal((1, 2), (closed["Info"].Int("SessionState"), closed.Int("CheckNumber")));
        }
        finally
        {
            configuration.Global.Financial.EnableFiscalPrinter = false;
            configuration.Global.Financial.GlobalTaxSystem = SharedLib.GlobalTaxSystems.None;
            Service.Current.ConfigurationSet(configuration);
            await companion.StopAsync();
            File.Delete(settings);
        }
    }

    private static async Task<JsonNode> KkmDataAsync(HttpClient kkm)
    {
        using var response = await kkm.PostAsJsonAsync("Execute", new { Command = "GetDataKKT", IdCommand = Guid.NewGuid().ToString() });
        return JsonNode.Parse(await response.Content.ReadAsStringAsync());
    }
}
