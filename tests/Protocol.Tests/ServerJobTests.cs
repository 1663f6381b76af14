using System.Net;
using System.Reflection;
using System.Net.Sockets;
using BelvaZo.Core;
using ClientProgram;
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using IntegrationLib;
using ManagerProgram;
using MessagePack;
using MySqlConnector;
using ServerService;
using SharedLib;
using SharedLib.Commands;
using TransformLib;

namespace Protocol.Tests
{
    /// <summary>
    /// One started server for the job tests: its own database, client and manager ports on 127.0.0.1.
    /// </summary>
    public sealed class ServerFixture : IAsyncLifetime
    {
        public const string PASSWORD = "secret";
        private const string DATABASE = "gizmo_protocol_jobs_test";
        private static readonly string Server = Environment.GetEnvironmentVariable("GIZMO_TEST_MYSQL") ?? "Server=127.0.0.1;Port=3306;User ID=gizmo;Password=gizmo";
        private Microsoft.Extensions.Hosting.IHost host;

        public int ClientPort { get; } = FreePort();

        public int ManagerPort { get; } = FreePort();

        public async Task InitializeAsync()
        {
            await DropDatabaseAsync();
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
            await DropDatabaseAsync();
        }

        private static async Task DropDatabaseAsync()
        {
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

        /// <summary>
        /// A member of the default group with PASSWORD and some money on deposit, made by the operator.
        /// </summary>
        public int Member(ManagerClient manager, string username)
        {
            int groupId = Transformation.ProtoDeSerialize<List<UserGroup>>((byte[])manager.Request(ManagerToServiceOpType.UserGroupGet)[0]).Single(group => group.IsDefault).Id;
            int id = (int)manager.Request(ManagerToServiceOpType.UserAdd, new UserMember { Username = username, UserGroupId = groupId })[0];
            manager.Request(ManagerToServiceOpType.UserSetPassword, id, PASSWORD, true);
            manager.Request(ManagerToServiceOpType.DepositAdd, id, 10m, -1, true);
            return id;
        }

        /// <summary>
        /// A host past the licence gate, which no test passes (see HostIsDeniedWithoutLicenceAndItsStateReportsAreKept):
        /// the server's dispatcher on a loopback connection, bound to a registered host as the server binds a host it lets in.
        /// </summary>
        public HostClient Host(string name, out int hostId)
        {
            var client = HostClient.Loopback(out var serverEnd);
            var dispatcher = new ClientDispatcher(serverEnd);
            serverEnd.Receive();
            var computer = new HostComputer { Name = name, Hostname = name, MACAddress = name, Number = Service.Current.HostGetNextNumber() };
            Service.Current.HostAdd(computer);
            Service.Current.HostSetProperty(computer.Id, new Dictionary<HostPropertyType, object> { [HostPropertyType.HostId] = computer.Id, [HostPropertyType.ConnectionId] = dispatcher.Id, [HostPropertyType.Connected] = true });
            hostId = computer.Id;
            return client;
        }

        /// <summary>
        /// A new member logged in at a new host through the host's own login request.
        /// </summary>
        public HostClient LoggedIn(string username)
        {
            using (var manager = Operator())
                Member(manager, username);
            var client = Host(username, out _);
            var login = client.User(UserOperations.ClientSideLogin, new Dictionary<string, object> { ["USERNAME"] = username, ["PASSWORD"] = PASSWORD });
            Assert.Equal(LoginResult.Ok, ((AuthResult)login[0]).Result);
            return client;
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

        private static T Pack<T>(object[] answer) => MessagePackSerializer.Deserialize<T>((byte[])answer[0]);

        [Fact]
        public void HostIsDeniedWithoutLicenceAndItsStateReportsAreKept()
        {
            using (var denied = HostClient.Connect("127.0.0.1", server.ClientPort))
                Assert.True(SpinWait.SpinUntil(() => denied.IsDenied, 10000));

            using var host = server.Host("c1-host", out int hostId);
            host.HostEvent(ClientEventTypes.OnLockStateChange, new LockStateEventArgs { IsLocked = true });
            Assert.True(Service.Current.HostGetProperty<bool>(hostId, HostPropertyType.IsLocked));
        }

        [Fact]
        public void MemberLogsInAndOutAtTheHost()
        {
            using var host = server.LoggedIn("c2member");
            Assert.Equal(LogoutResult.Success, host.User(UserOperations.ClientSideLogout)[0]);
            Assert.True(SpinWait.SpinUntil(() => host.Events.Any(e => e.Type == CommandType.User && Equals(((object[])e.Params)[0], UserOperations.Logout)), 10000));
            Assert.DoesNotContain(Service.Current.UserSessionGetActive(), session => session.UserId == Service.Current.UserIdGet("c2member"));
            Assert.Equal(LogoutResult.NotLoggedIn, host.User(UserOperations.ClientSideLogout)[0]);
            // The last logout of the member and of its host is when the session ended.
            int userId = Service.Current.UserIdGet("c2member").Value;
            using (var cx = Service.Current.GetDbNonProxyContext())
            {
                var ended = cx.Sessions.Where(session => session.UserId == userId).OrderByDescending(session => session.Id).First();
                Assert.NotNull(ended.EndTime);
                Assert.Equal(ended.EndTime, Service.Current.GetLastUserLogout(userId));
                Assert.Equal(ended.EndTime, Service.Current.GetLastHostUserLogout(ended.HostId));

                // A host that reports a login the server has no member for is told to log out.
                Func<int> logouts = () => host.Events.Count(e => e.Type == CommandType.User && Equals(((object[])e.Params)[0], UserOperations.Logout));
                int before = logouts();
                typeof(Service).GetMethod("OnProcessUserHostConnect", BindingFlags.Instance | BindingFlags.NonPublic, new[] { typeof(int), typeof(bool), typeof(bool), typeof(int?) })
                    .Invoke(Service.Current, new object[] { ended.HostId, true, true, null });
                Assert.True(SpinWait.SpinUntil(() => logouts() > before, 10000));
            }
        }

        [Fact]
        public void SchedulerReloadsAfterAFailedLoad()
        {
            var processor = new FailingFirstLoad();
            var scheduler = new ServerService.Services.SchedulerService(Service.Current, new[] { processor });
            var load = typeof(ServerService.Services.SchedulerService).GetMethod("LoadProcessors", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.True(((Task)load.Invoke(scheduler, new object[] { CancellationToken.None })).Wait(10000));
            // A reload after the failed one loads again.
            Assert.True(((Task)load.Invoke(scheduler, new object[] { CancellationToken.None })).Wait(10000));
            Assert.Equal(2, processor.Loads);
        }

        private sealed class FailingFirstLoad : ServerService.Services.ISheduledTaskProcessorService
        {
            public int Loads;

            public Task LoadAsync(CancellationToken cancellationToken) => ++Loads == 1 ? throw new InvalidOperationException("unreadable schedule") : Task.CompletedTask;

            public Task ProcessScheduledTasksAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }

        [Fact]
        public void SignUpChecksTheUsername()
        {
            using (var manager = server.Operator())
                server.Member(manager, "c3member");
            using var host = server.Host("c3-host", out _);

            Assert.True(Proto<bool>(host.User(UserOperations.UsernameExist, "c3member")));
            Assert.False(Proto<bool>(host.User(UserOperations.UsernameExist, "nobody")));
        }

        [Fact]
        public void MemberSeesItsDepositAndTimeLevels()
        {
            using var host = server.LoggedIn("c4member");
            Assert.Equal(10m, ((UserBalance)host.User(UserOperations.UserBalanceGet)[0]).Deposits);
            Assert.NotEmpty(Pack<List<UserUsageTimeLevelModel>>(host.User(UserOperations.UserUsageTimeLevelsGet)));
            // A free default rate gives the member's money unlimited time.
            using var cx = Service.Current.GetDbNonProxyContext();
            var rate = cx.BillRates.Single(billRate => billRate.IsDefault);
            rate.Rate = 0;
            cx.SaveChanges();
            try
            {
                Assert.NotEmpty(Pack<List<UserUsageTimeLevelModel>>(host.User(UserOperations.UserUsageTimeLevelsGet)));
                var levels = new UserUsageTimeLevelService(cx).GetResult(Service.Current.UserIdGet("c4member").Value, null, null).Result;
                Assert.Null(levels.Single().Rate.RemainingMinutes);
            }
            finally
            {
                rate.Rate = 1;
                cx.SaveChanges();
            }
        }

        [Fact]
        public void MemberSeesTheAppsAndItsAppStartIsRecorded()
        {
            using (var manager = server.Operator())
            {
                int categoryId = (int)manager.Request(ManagerToServiceOpType.AppCategoryAdd, new AppCategory { Name = "C5 games" })[0];
                manager.Request(ManagerToServiceOpType.AppAdd, new App { Title = "C5 app", AppCategoryId = categoryId, AppExes = { new AppExe { Caption = "C5 exe" } } });
            }
            using var host = server.LoggedIn("c5member");
            int exeId = Service.Current.AppGet().Single(app => app.Title == "C5 app").AppExes.Single().Id;
            host.Applications(ApplicationManagement.RecordStart, exeId, 0, 60d, DateTime.Now);
            Assert.Contains(Service.Current.AppStatGet(), stat => stat.AppExeId == exeId && stat.UserId == Service.Current.UserIdGet("c5member"));

            var apps = Pack<PagedList<UserApplicationModel>>(host.Applications(ApplicationManagement.UserApplicationsGet, MessagePackSerializer.Serialize(new UserApplicationsFilter { Pagination = new ModelFilterPagination { Limit = 100 } })));
            Assert.Contains(apps.Data, app => app.Title == "C5 app");
        }

        [Fact]
        public void ShopShowsTheProductGroupsAndTakesAnOrder()
        {
            int productId, stockedId;
            using (var manager = server.Operator())
            {
                int groupId = (int)manager.Request(ManagerToServiceOpType.ProductGroupAdd, new ProductGroup { Name = "C6 drinks" })[0];
                productId = ((ProductBase)manager.Request(ManagerToServiceOpType.ProductAdd, new Product { Name = "C6 cola", Price = 2.50m, ProductGroupId = groupId })[0]).Id;
                // A stock-tracked product with stock on hand is offered as in stock.
                stockedId = ((ProductBase)manager.Request(ManagerToServiceOpType.ProductAdd, new Product { Name = "C6 chips", Price = 1m, ProductGroupId = groupId, StockOptions = StockOptionType.EnableStock })[0]).Id;
                manager.Request(ManagerToServiceOpType.StockAdd, stockedId, 5m);
            }
            using var host = server.LoggedIn("c6member");

            var ordering = Proto<ClientOrderingData>(host.User(UserOperations.OrderingDataGet));
            Assert.Contains(ordering.ProductGroups, group => group.Name == "C6 drinks");
            Assert.False(ordering.Products.Single(product => product.ProductId == stockedId).IsOutOfStock);
            host.User(UserOperations.ProductOrderCreate, new ClientProductOrder { Entries = { new ClientProductOrderEntry { ProductId = productId, Quantity = 2 } } });
            using var cx = Service.Current.GetDbNonProxyContext();
            Assert.Equal(5.00m, cx.Orders.Single(order => order.UserId == Service.Current.UserIdGet("c6member")).Total);
        }

        [Fact]
        public void NewsAndAssistanceRequestTypesAreListedToTheHost()
        {
            using (var manager = server.Operator())
                manager.Request(ManagerToServiceOpType.NewsFeedAdd, new News { Title = "C7 news", Data = Array.Empty<byte>() });
            using var host = server.Host("c7-host", out _);

            var answer = host.Applications(ApplicationManagement.NewsListGet, MessagePackSerializer.Serialize(new NewsFilter { Pagination = new ModelFilterPagination { Limit = 100 } }));
            Assert.Contains(Pack<PagedList<NewsModel>>(answer).Data, news => news.Title == "C7 news");
            using (var manager = server.Operator())
                manager.Request(ManagerToServiceOpType.AssistanceRequestTypesCreate, MessagePackSerializer.Serialize(new AssistanceRequestTypeModelCreate { Title = "C7 help" }));
            var types = host.User(UserOperations.AssistanceRequestTypesGet, MessagePackSerializer.Serialize(new AssistanceRequestTypeFilter { Pagination = new ModelFilterPagination { Limit = 100 } }));
            Assert.Contains(Pack<PagedList<AssistanceRequestTypeModel>>(types).Data, type => type.Title == "C7 help");
        }

        [Fact]
        public void HostReceivesThePluginFilesThroughTheSync()
        {
            var service = Service.Current;
            Directory.CreateDirectory(service.SETTINGS_PLUGINS_FOLDER_PATH);
            string plugin = Path.Combine(service.SETTINGS_PLUGINS_FOLDER_PATH, "p4.plugin");
            File.WriteAllText(plugin, "p4");
            using var host = server.Host("p4-host", out int hostId);
            // The host's data path is the configuration's default; the host runs in this process, which holds the server's
            // shares, so its data folder is shared to it as a host without shares allows it.
            string dataPath = cyPath.PlatformNormalize(service.Configuration.Client.General.DataPath);
            int share = HandleManager.SharesList.Add(dataPath, new BelvaZo.Security.cyAccessList { Access = FileAccess.ReadWrite });

            // The sync the server runs on each host it lets in.
            typeof(Service).GetMethod("ValidateFileSystem", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(service, new object[] { service.HostGetDispatcher(hostId) });

            Assert.Equal("p4", File.ReadAllText(Path.Combine(dataPath, "Plugins", "p4.plugin")));
            HandleManager.SharesList.Remove(share);
            File.Delete(plugin);
            Directory.Delete(dataPath.Split('/')[0], true);
        }

        [Fact]
        public void OperatorLogsInOnlyWithItsPassword()
        {
            using var manager = ManagerClient.Connect("127.0.0.1", server.ManagerPort);
            Assert.Throws<SharedLib.Dispatcher.Exceptions.OperationException>(() => manager.Request(ManagerToServiceOpType.UserGroupGet));
            Assert.Equal(LoginResult.WrongPassword, ((AuthResult)manager.Login(GizmoDatabase.DEFAULT_OPERATOR_USERNAME, "wrong")).Result);
            Assert.Throws<SharedLib.Dispatcher.Exceptions.OperationException>(() => manager.Request(ManagerToServiceOpType.UserGroupGet));
            Assert.Equal(LoginResult.Ok, ((AuthResult)manager.Login(GizmoDatabase.DEFAULT_OPERATOR_USERNAME, GizmoDatabase.DEFAULT_OPERATOR_PASSWORD)).Result);
            Assert.NotEmpty(Proto<List<UserGroup>>(manager.Request(ManagerToServiceOpType.UserGroupGet)));
        }

        [Fact]
        public void SettingsAreStoredAndRead()
        {
            using var manager = server.Operator();
            manager.Request(ManagerToServiceOpType.SettingSet, "M2.Setting", "on", null);
            Assert.Equal(new object[] { true, "on" }, manager.Request(ManagerToServiceOpType.SettingGet, "M2.Setting"));
            // A blank group stores the setting without a group, where the plain read finds it.
            manager.Request(ManagerToServiceOpType.SettingSet, "M2.Blank", "on", "");
            Assert.Equal(new object[] { true, "on" }, manager.Request(ManagerToServiceOpType.SettingGet, "M2.Blank"));
        }

        [Fact]
        public void HostsAreAdded()
        {
            using var manager = server.Operator();
            int id = (int)manager.Request(ManagerToServiceOpType.HostAdd, new HostComputer { Name = "M3 host", Number = 3, Hostname = "m3", MACAddress = "02-00-00-00-00-03" })[0];
            Assert.Equal("M3 host", Service.Current.HostGet(id).Name);
            Assert.Contains(Proto<List<Host>>(manager.Request(ManagerToServiceOpType.HostGet)), host => host is HostComputer { Name: "M3 host" });
            manager.Request(ManagerToServiceOpType.HostGroupAdd, new HostGroup { Name = "M3 group" });
            Assert.Contains(Proto<List<HostGroup>>(manager.Request(ManagerToServiceOpType.HostGroupGet)), group => group.Name == "M3 group");
            manager.Request(ManagerToServiceOpType.HostPropertiesSet, id, new Dictionary<HostPropertyType, object> { [HostPropertyType.Name] = "M3 renamed" });
            Assert.Equal("M3 renamed", ((Dictionary<HostPropertyType, object>)manager.Request(ManagerToServiceOpType.HostPropertiesGet, id, new HashSet<HostPropertyType> { HostPropertyType.Name })[0])[HostPropertyType.Name]);
        }

        [Fact]
        public void MembersAreMadeWithTheirPassword()
        {
            using var manager = server.Operator();
            int id = server.Member(manager, "m4member");
            Assert.Equal(new object[] { true }, manager.Request(ManagerToServiceOpType.UserCredentialsValid, id, ServerFixture.PASSWORD));
            Assert.Equal(new object[] { false }, manager.Request(ManagerToServiceOpType.UserCredentialsValid, id, "wrong"));
        }

        [Fact]
        public void AppCategoriesAreAddedAndListed()
        {
            using var manager = server.Operator();
            manager.Request(ManagerToServiceOpType.AppCategoryAdd, new AppCategory { Name = "M5 games" });
            Assert.Contains(Proto<List<AppCategory>>(manager.Request(ManagerToServiceOpType.AppCategoryGet)), category => category.Name == "M5 games");
        }

        [Fact]
        public void PaymentMethodsAndTheSaleSummaryAreRead()
        {
            using var manager = server.Operator();
            Assert.Contains(Proto<List<PaymentMethod>>(manager.Request(ManagerToServiceOpType.PaymentMethodGet)), method => method.Id == -1);
            Assert.NotNull(Proto<SaleSummaryReport>(manager.Request(ManagerToServiceOpType.SaleSummaryReportGet)));
            int groupId = (int)manager.Request(ManagerToServiceOpType.ProductGroupAdd, new ProductGroup { Name = "M6 drinks" })[0];
            int colaId = ((ProductBase)manager.Request(ManagerToServiceOpType.ProductAdd, new Product { Name = "M6 cola", ProductGroupId = groupId, Price = 2m })[0]).Id;
            int chipsId = ((ProductBase)manager.Request(ManagerToServiceOpType.ProductAdd, new Product { Name = "M6 chips", ProductGroupId = groupId, Price = 1.5m })[0]).Id;
            int packId = ((ProductBase)manager.Request(ManagerToServiceOpType.ProductAdd, new ProductBundle { Name = "M6 pack", ProductGroupId = groupId, Price = 3m, BundledProducts = { new BundleProduct { ProductId = colaId, Quantity = 1 }, new BundleProduct { ProductId = chipsId, Quantity = 1 } } })[0]).Id;
            manager.Request(ManagerToServiceOpType.ProductAdd, new ProductTime { Name = "M6 hour", ProductGroupId = groupId, Minutes = 60 });
            var products = Proto<List<ProductBase>>(manager.Request(ManagerToServiceOpType.ProductGet));
            Assert.Contains(products, product => product is ProductTime { Name: "M6 hour", Minutes: 60 });
            Assert.Contains(products, product => product is Product { Name: "M6 cola" });
            Assert.Contains(products, product => product is ProductBundle { Name: "M6 pack", BundledProducts.Count: 2 });

            // The manager sells a product, then the bundle with its two products, paid in cash.
            int memberId = server.Member(manager, "m6member");
            ProductOLProduct Line(int productId, decimal total, ProductOLProduct bundle = null) => new ProductOLProduct { ProductId = productId, UserId = memberId, Quantity = 1, UnitPrice = total, UnitListPrice = total, SubTotal = total, PreTaxTotal = total, Total = total, BundleLine = bundle };
            Invoice Sell(decimal total, params ProductOL[] lines)
            {
                var order = new ProductOrder { UserId = memberId, SubTotal = total, Total = total };
                order.OrderLines.UnionWith(lines);
                var cash = new List<Payment> { new Payment { UserId = memberId, PaymentMethodId = -1, Amount = total, AmountReceived = total } };
                return (Invoice)manager.Request(ManagerToServiceOpType.ChargeProductOrderInvoice, order, cash, false)[0];
            }
            var sale = Sell(2m, Line(colaId, 2m));
            Assert.Equal((2m, InvoiceStatus.Paid), (sale.Total, sale.Status));
            Assert.Equal(new[] { colaId }, sale.InvoiceLines.Cast<InvoiceLineProduct>().Select(line => line.ProductId));
            var pack = Line(packId, 3m);
            var bundleSale = Sell(3m, pack, Line(colaId, 0m, pack), Line(chipsId, 0m, pack));
            Assert.Equal((3m, InvoiceStatus.Paid), (bundleSale.Total, bundleSale.Status));
            var lines = bundleSale.InvoiceLines.Cast<InvoiceLineProduct>().ToList();
            Assert.Equal(new[] { chipsId, colaId, packId }.OrderBy(id => id), lines.Select(line => line.ProductId).OrderBy(id => id));
            var packLine = lines.Single(line => line.ProductId == packId);
            Assert.Equal(3m, packLine.Total);
            Assert.All(lines.Where(line => line != packLine), line => Assert.Equal(packLine.Id, line.BundleLineId));
        }

        [Fact]
        public void AssetCategoriesWaitingLineAndAssistanceRequestsAreRead()
        {
            using var manager = server.Operator();
            manager.Request(ManagerToServiceOpType.AssetCategoryAdd, new AssetType { Name = "M7 headsets" });
            Assert.Contains(Proto<List<AssetType>>(manager.Request(ManagerToServiceOpType.AssetCategoryGet)), type => type.Name == "M7 headsets");
            int memberId = server.Member(manager, "m7member");
            int open = ((HostGroup)manager.Request(ManagerToServiceOpType.HostGroupAdd, new HostGroup { Name = "M7 open" })[0]).Id;
            int barred = ((HostGroup)manager.Request(ManagerToServiceOpType.HostGroupAdd, new HostGroup { Name = "M7 barred" })[0]).Id;
            Service.Current.UserGroupHostDisallowedSet(Service.Current.UserGet(memberId).UserGroupId, barred, true);
            Assert.Contains(Proto<List<HostGroup>>(manager.Request(ManagerToServiceOpType.HostGroupGet)), group => group.Id == barred && group.DisallowedUserGroups.Single().IsDisallowed);
            Assert.Contains(Proto<List<HostGroupWaitingLineEntry>>(manager.Request(ManagerToServiceOpType.WaitingLineAddUser, memberId)), entry => entry.HostGroupId == open);
            var waiting = Proto<List<WaitingEntryInfo>>(manager.Request(ManagerToServiceOpType.WaitingLineInfoGet)).Where(entry => entry.UserId == memberId).Select(entry => entry.HostGroupId);
            Assert.Contains(open, waiting);
            Assert.DoesNotContain(barred, waiting);
            Assert.NotNull(Pack<PagedList<AssistanceRequestModel>>(manager.Request(ManagerToServiceOpType.AssistanceRequestsGet, MessagePackSerializer.Serialize(new AssistanceRequestFilter { Pagination = new ModelFilterPagination { Limit = 100 } }))));
        }
    }
}
