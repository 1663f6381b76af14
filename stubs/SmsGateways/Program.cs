// Stand-in for the SMS and flash-call gateways : runs the server alone for manual tries. Argument: the listen URL (default http://127.0.0.1:5181).
namespace SmsGateways;

public static class Program
{
    public static async Task Main(string[] args)
    {
        await using var standIn = await SmsGatewayStandIn.StartAsync(url: args.FirstOrDefault() ?? "http://127.0.0.1:5181");
        Console.WriteLine($"SMS gateways at {standIn.BaseUrl}; recorded messages at {standIn.BaseUrl}standin/messages. Ctrl+C stops.");
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        await stop.Task;
    }
}
