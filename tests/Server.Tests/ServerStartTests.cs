using System.Net;
using System.Net.Sockets;

using Microsoft.Extensions.Hosting;

using MySqlConnector;

using ServerService;

namespace Server.Tests;

/// <summary>
/// Starts its own host on its own database and ports, writing the same service.json the web fixture
/// writes.
/// </summary>
public class ServerStartTests
{
    [Fact]
    public async Task Host_starts_against_MariaDB_and_answers_on_web_client_and_manager_ports()
    {
        int webPort = WebFixture.FreePort(), clientPort = WebFixture.FreePort(), managerPort = WebFixture.FreePort();
        // GIZMO_TEST_MYSQL overrides the server, and the builder adds the database name.
        string server = Environment.GetEnvironmentVariable("GIZMO_TEST_MYSQL") ?? "Server=127.0.0.1;Port=3306;User ID=gizmo;Password=gizmo";
        string database = "gizmo_server_start_test";
        string connectionString = new MySqlConnectionStringBuilder(server) { Database = database }.ConnectionString;

        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, Service.SETTINGS_CONFIGURATION_FILE_NAME), $$"""
            {
              "Service": {
                "Database": { "DbType": 0, "DbConnectionString": "{{connectionString}}" },
                "Network": { "BindIpAddress": "127.0.0.1", "BindPort": {{clientPort}}, "ManagerBindPort": {{managerPort}} },
                "Web": { "Port": {{webPort}} }
              },
              "Global": { "Network": {}, "Subscription": {} }
            }
            """);

        using var host = Service.CreateHostBuilder(Array.Empty<string>()).Build();
        await host.StartAsync();
        try
        {
            using var http = new HttpClient();
            var response = await http.GetAsync($"http://127.0.0.1:{webPort}/");
            // Any status below 500 passes, so a redirect or a refusal still counts as an answer.
            Assert.True((int)response.StatusCode < 500, $"web port answered {response.StatusCode}");

            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, clientPort);
            using var manager = new TcpClient();
            await manager.ConnectAsync(IPAddress.Loopback, managerPort);
        }
        finally
        {
            // The host is stopped before its database is dropped. The drop connects without a
            // database, so it works whether or not the database exists.
            await host.StopAsync();
            using var connection = new MySqlConnection(server);
            await connection.OpenAsync();
            using var drop = new MySqlCommand($"DROP DATABASE IF EXISTS `{database}`", connection);
            await drop.ExecuteNonQueryAsync();
        }
    }
}
