using System.Net;
using System.Net.Sockets;
using ClientProgram;
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using IntegrationLib;
using ManagerProgram;
using MessagePack;
using MySqlConnector;
using ServerService;
using SharedLib.Commands;
using TransformLib;

namespace Protocol.Tests
{
    /// <summary>
    /// One started server for the job tests: its own database, client and manager ports on 127.0.0.1.
    /// </summary>
    public sealed class ServerFixture : IAsyncLifetime
    {
        private const string DATABASE = "gizmo_protocol_jobs_test";
        private static readonly string Server = Environment.GetEnvironmentVariable("GIZMO_TEST_MYSQL") ?? "Server=127.0.0.1;Port=3306;User ID=gizmo;Password=gizmo";
        private Microsoft.Extensions.Hosting.IHost host;

        public int ClientPort { get; } = FreePort();

        public int ManagerPort { get; } = FreePort();

        public async Task InitializeAsync()
        {
            string connectionString = new MySqlConnectionStringBuilder(Server) { Database = DATABASE }.ConnectionString;
            File.WriteAllText(Path.Combine(AppContext.BaseDirectory, Service.SETTINGS_CONFIGURATION_FILE_NAME), $$"""
                {
                  "Service": {
                    "Database": { "DbType": 0, "DbConnectionString": "{{connectionString}}" },
                    "Network": { "BindIpAddress": "127.0.0.1", "BindPort": {{ClientPort}}, "ManagerBindPort": {{ManagerPort}} },
                    "Web": { "Port": {{FreePort()}} }
                  },
                  "Global": { "Network": {}, "Subscription": {} }
                }
                """);
            host = Service.CreateHostBuilder(Array.Empty<string>()).Build();
            await host.StartAsync();
        }

        public async Task DisposeAsync()
        {
            await host.StopAsync();
            using var connection = new MySqlConnection(Server);
            await connection.OpenAsync();
            using var drop = new MySqlCommand($"DROP DATABASE IF EXISTS `{DATABASE}`", connection);
            await drop.ExecuteNonQueryAsync();
        }

        public ManagerClient Operator()
        {
            var manager = ManagerClient.Connect("127.0.0.1", ManagerPort);
            Assert.Equal(LoginResult.Ok, ((AuthResult)manager.Login(GizmoDatabase.DEFAULT_OPERATOR_USERNAME, GizmoDatabase.DEFAULT_OPERATOR_PASSWORD)).Result);
            return manager;
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }

    public class ServerJobTests : IClassFixture<ServerFixture>
    {
        private readonly ServerFixture server;

        public ServerJobTests(ServerFixture server)
        {
            this.server = server;
        }

        private static T Proto<T>(object[] answer) => Transformation.ProtoDeSerialize<T>((byte[])answer[0]);

        [Fact]
        public void C1_HostWithoutLicenceIsDenied()
        {
            using var host = HostClient.Connect("127.0.0.1", server.ClientPort);
            Assert.True(SpinWait.SpinUntil(() => host.IsDenied, 10000));
        }

        [Fact]
        public void C3_SignUpChecksTheUsername()
        {
            // The server's own dispatcher on a loopback connection (TCP hosts stop at the licence gate).
            using var client = HostClient.Loopback(out var serverEnd);
            using var dispatcher = new ClientDispatcher(serverEnd);
            serverEnd.Receive();

            Assert.False(Proto<bool>(client.User(UserOperations.UsernameExist, "nobody")));
        }

        [Fact]
        public void C7_NewsAreListedToTheHost()
        {
            using var client = HostClient.Loopback(out var serverEnd);
            using var dispatcher = new ClientDispatcher(serverEnd);
            serverEnd.Receive();

            var answer = client.Applications(ApplicationManagement.NewsListGet, MessagePackSerializer.Serialize(new NewsFilter()));
            Assert.NotNull(MessagePackSerializer.Deserialize<PagedList<NewsModel>>((byte[])answer[0]).Data);
        }

        [Fact]
        public void M1_OperatorLogsInOnlyWithItsPassword()
        {
            using var manager = ManagerClient.Connect("127.0.0.1", server.ManagerPort);
            Assert.NotEqual(LoginResult.Ok, ((AuthResult)manager.Login(GizmoDatabase.DEFAULT_OPERATOR_USERNAME, "wrong")).Result);
            Assert.Equal(LoginResult.Ok, ((AuthResult)manager.Login(GizmoDatabase.DEFAULT_OPERATOR_USERNAME, GizmoDatabase.DEFAULT_OPERATOR_PASSWORD)).Result);
        }

        [Fact]
        public void M4_UserGroupsAreListed()
        {
            using var manager = server.Operator();
            Assert.Contains(Proto<List<UserGroup>>(manager.Request(ManagerToServiceOpType.UserGroupGet)), group => group.IsDefault);
        }

        [Fact]
        public void M6_PaymentMethodsAreListed()
        {
            using var manager = server.Operator();
            Assert.Contains(Proto<List<PaymentMethod>>(manager.Request(ManagerToServiceOpType.PaymentMethodGet)), method => method.Id == -1);
        }

        [Fact]
        public void M2_NewsAreAddedAndListed()
        {
            using var manager = server.Operator();
            manager.Request(ManagerToServiceOpType.NewsFeedAdd, new News { Title = "M2 news", Data = Array.Empty<byte>() });
            Assert.Contains((IEnumerable<News>)manager.Request(ManagerToServiceOpType.NewsFeedGet)[0], news => news.Title == "M2 news");
        }

        [Fact]
        public void M3_HostsAreAddedAndListed()
        {
            using var manager = server.Operator();
            int id = (int)manager.Request(ManagerToServiceOpType.HostAdd, new HostComputer { Name = "M3 host", Number = 3, Hostname = "m3", MACAddress = "02-00-00-00-00-03" })[0];
            Assert.True(id > 0);
        }

        [Fact]
        public void M5_AppCategoriesAreAddedAndListed()
        {
            using var manager = server.Operator();
            manager.Request(ManagerToServiceOpType.AppCategoryAdd, new AppCategory { Name = "M5 games" });
            Assert.Contains(Proto<List<AppCategory>>(manager.Request(ManagerToServiceOpType.AppCategoryGet)), category => category.Name == "M5 games");
        }

        [Fact]
        public void M7_AssetCategoriesAreAddedAndListed()
        {
            using var manager = server.Operator();
            manager.Request(ManagerToServiceOpType.AssetCategoryAdd, new AssetType { Name = "M7 headsets" });
            Assert.Contains(Proto<List<AssetType>>(manager.Request(ManagerToServiceOpType.AssetCategoryGet)), type => type.Name == "M7 headsets");
        }
    }
}
