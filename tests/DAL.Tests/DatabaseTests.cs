using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;

namespace DAL.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Opens a new, empty test database of the given name through <see cref="GizmoDatabase"/>.
        /// </summary>
        private static GizmoDatabase OpenEmpty(string name)
        {
            var server = Environment.GetEnvironmentVariable("GIZMO_TEST_MYSQL");
            if (string.IsNullOrWhiteSpace(server))
                server = "Server=127.0.0.1;Port=3306;User ID=gizmo;Password=gizmo";
            using (var connection = new MySqlConnection(server))
            {
                connection.Open();
                using var command = connection.CreateCommand();
                command.CommandText = $"DROP DATABASE IF EXISTS `{name}`";
                command.ExecuteNonQuery();
            }
            var builder = new MySqlConnectionStringBuilder(server) { Database = name };
            return new GizmoDatabase(default, builder.ConnectionString, 60);
        }

        [Fact]
        public void NewDatabaseHasSchemaOperatorAndSessionProcedure()
        {
            var database = OpenEmpty("gizmo_dal_tests_create");

            using var cx = new DefaultDbContext(false);
            var admin = cx.UsersOperator.Include(user => user.UserCredential).Single();
            Assert.Equal(GizmoDatabase.DEFAULT_OPERATOR_USERNAME, admin.Username);
            Assert.True(cx.CredentialsIsPasswordValid(GizmoDatabase.DEFAULT_OPERATOR_PASSWORD, admin.UserCredential.Salt, admin.UserCredential.Password));
            Assert.Equal(new[] { -4, -3, -2, -1 }, cx.PaymentMethods.Select(method => method.Id).OrderBy(id => id).ToArray());
            Assert.True(cx.UserGroups.Single().IsDefault);

            cx.Database.ExecuteSqlRaw("CALL `sp_user_session_refresh_all`();");

            // Only the proxy context loads navigations on first use.
            using (var lazy = database.GetDbContext())
                Assert.NotNull(lazy.UsersOperator.Single().UserCredential);
            using (var plain = new DefaultDbContext(false))
                Assert.Null(plain.UsersOperator.Single().UserCredential);
            Assert.Equal("gizmo_dal_tests_create", database.DatabaseName);
        }

        [Fact]
        public void DemandFindOfMissingIdThrowsNotFound()
        {
            OpenEmpty("gizmo_dal_tests_find");

            using var cx = new DefaultDbContext(false);
            var exception = Assert.Throws<EntityNotFoundException>(() => cx.DemandFind<UserMember>(12345));
            Assert.Equal(12345, exception.Id);
            Assert.Equal(typeof(UserMember), exception.EntityType);
        }

        [Fact]
        public void HashedPasswordChecksOnlyTheSamePassword()
        {
            using var cx = new DefaultDbContext("Server=127.0.0.1");
            var salt = cx.GetNewSalt();
            var hash = cx.GetHashedPassword("secret", salt);

            Assert.True(cx.CredentialsIsPasswordValid("secret", salt, hash));
            Assert.False(cx.CredentialsIsPasswordValid("Secret", salt, hash));
        }

        [Fact]
        public void AccountTransactionsOfAPeriodCarryTheMethodOfTheirDepositPayment()
        {
            OpenEmpty("gizmo_dal_tests_account");

            using var cx = new DefaultDbContext(false);
            var admin = cx.UsersOperator.Single();
            var deposit = new DepositTransaction { UserId = admin.Id, CreatedById = admin.Id, Amount = 5, CreatedTime = new DateTime(2024, 1, 2) };
            cx.DepositPayments.Add(new DepositPayment { UserId = admin.Id, DepositTransaction = deposit, Payment = new Payment { UserId = admin.Id, PaymentMethodId = -1, Amount = 5 } });
            cx.DepositTransactions.Add(new DepositTransaction { UserId = admin.Id, CreatedById = admin.Id, Amount = 3, CreatedTime = new DateTime(2024, 2, 1) });
            cx.SaveChanges();

            var row = Assert.Single(cx.GetAccountTransactions(new DateTime(2024, 1, 1), new DateTime(2024, 2, 1), admin.Id, null).ToList());
            Assert.Equal(-1, row.PaymentMethodId);
            Assert.Equal(5, row.Amount);
        }

        [Fact]
        public void EntityEventsAreHeldWhileCachedAndRaisedByRaiseEventCache()
        {
            OpenEmpty("gizmo_dal_tests_events");
            DefaultDbContext.RaiseAllEntityEvents = true;
            var raised = new List<IEntityEventArgs>();
            EventHandler<IEntityEventArgs> handler = (sender, args) => { if (args.EntityType == typeof(Tax)) raised.Add(args); };
            DefaultDbContext.EntityEvent += handler;
            try
            {
                using var cx = new DefaultDbContext(false);
                cx.IsEventsCached = true;
                var tax = new Tax { Name = "VAT", Value = 20 };
                cx.Taxes.Add(tax);
                cx.SaveChanges();
                Assert.Empty(raised);

                cx.RaiseEventCache();
                var args = Assert.Single(raised);
                Assert.Equal(SharedLib.EntityEventType.ItemAdded, args.Type);
                Assert.Same(tax, args.AllItems.Single());
            }
            finally
            {
                DefaultDbContext.EntityEvent -= handler;
            }
        }
    }
}
