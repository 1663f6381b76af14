// Stand-in for the client program of a host PC: connects to a server and prints what the server asks and tells.
namespace ClientProgram
{
    using System;

    public static class Program
    {
        public static int Main(string[] args)
        {
            var host = args.Length > 0 ? args[0] : "127.0.0.1";
            var port = args.Length > 1 ? int.Parse(args[1]) : 44966;

            using var client = HostClient.Connect(host, port);
            Console.WriteLine($"Connected to {host}:{port} as {client.SystemName} ({client.MacAddress}).");
            if (!client.Ready.Wait(TimeSpan.FromMinutes(1)))
            {
                Console.WriteLine("The server did not finish the host start-up.");
                return 1;
            }
            foreach (var request in client.Requests)
                Console.WriteLine($"{request.Key}: {string.Join(", ", request.Value)}");
            Console.WriteLine(client.IsDenied ? "The server refused the host." : "Ready. Press Enter to disconnect.");
            Console.ReadLine();
            return 0;
        }
    }
}
