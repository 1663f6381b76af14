// Stand-in for the KKM server : starts the /Execute endpoint on the address given with --urls (default http://127.0.0.1:5893).
namespace KkmServer;

public static class Program
{
    public static Task Main(string[] args) => KkmServerStandIn.Create(args, "http://127.0.0.1:5893").RunAsync();
}
