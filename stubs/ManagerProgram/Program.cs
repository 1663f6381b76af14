// Stand-in for the manager program: logs an operator in and runs one manager operation given on the command line.
namespace ManagerProgram
{
    using System;
    using System.Linq;
    using IntegrationLib;
    using SharedLib.Commands;

    public static class Program
    {
        /// <summary>
        /// Arguments: server port username password [operation [integer arguments...]], e.g. 127.0.0.1 44967 admin admin HostGet.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.WriteLine("Usage: ManagerProgram <server> <port> <username> <password> [operation [int arguments...]]");
                return 2;
            }

            using var client = ManagerClient.Connect(args[0], int.Parse(args[1]));
            Console.WriteLine($"Login: {(client.Login(args[2], args[3]) as AuthResult)?.Result}");
            if (args.Length > 4)
            {
                var operation = Enum.Parse<ManagerToServiceOpType>(args[4]);
                var result = client.Request(operation, args.Skip(5).Select(arg => (object)int.Parse(arg)).ToArray());
                Console.WriteLine($"{operation}: {string.Join(", ", result.Select(item => item is byte[] bytes ? $"{bytes.Length} bytes" : item))}");
            }
            return 0;
        }
    }
}
