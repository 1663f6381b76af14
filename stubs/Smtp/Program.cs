// Stand-in for an SMTP mail server : runs the server alone for manual tries. Argument: the port on 127.0.0.1 (default 2525).
// Each received mail is printed (sender, recipients, message text).
namespace SmtpStandIn;

public static class Program
{
    public static async Task Main(string[] args)
    {
        using var receiver = new SmtpReceiver(int.Parse(args.FirstOrDefault() ?? "2525"));
        Console.WriteLine($"SMTP at 127.0.0.1:{receiver.Port}; each received mail is printed. Ctrl+C stops.");
        var stop = new TaskCompletionSource();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
        while (!stop.Task.IsCompleted)
        {
            while (receiver.Messages.TryDequeue(out var mail))
                Console.WriteLine($"Mail from {mail.From} to {string.Join(", ", mail.To)}:\n{mail.Data}");
            await Task.WhenAny(stop.Task, Task.Delay(200));
        }
    }
}
