// Stand-in for the online payment gateways : runs the server alone for manual tries. Arguments: the listen URL
// (default http://127.0.0.1:5180) and gateway=callback-URL pairs, e.g. cloudpayments=http://127.0.0.1/api/payments/cloudpayments.
namespace PaymentGateways;

public static class Program
{
    public static async Task Main(string[] args)
    {
        var url = args.FirstOrDefault(arg => !arg.Contains('=')) ?? "http://127.0.0.1:5180";
        var accounts = new PaymentGatewayAccounts
        {
            StripeApiVersion = Environment.GetEnvironmentVariable("STRIPE_API_VERSION"),
            CallbackUrls = args.Where(arg => arg.Contains('=')).Select(arg => arg.Split('=', 2)).ToDictionary(pair => pair[0], pair => pair[1]),
        };
        await using var standIn = await PaymentGatewayStandIn.StartAsync(accounts, url);
        Console.WriteLine($"Payment gateways at {standIn.BaseUrl}; mark a payment paid with POST {standIn.BaseUrl}standin/paid?url=<payment link>. Ctrl+C stops.");
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        await stop.Task;
    }
}
