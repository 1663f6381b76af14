using System.Diagnostics;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Microsoft.EntityFrameworkCore;
using MySqlConnector;
using SharedLib;

namespace Gizmo.DAL
{
    /// <summary>
    /// The service database (MariaDB/MySQL): creates it with the rows a fresh install needs on first use and hands out contexts on it.
    /// </summary>
    public class GizmoDatabase
    {
        /// <summary>
        /// Name and password of the operator account a new database starts with.
        /// </summary>
        public const string DEFAULT_OPERATOR_USERNAME = "admin";
        public const string DEFAULT_OPERATOR_PASSWORD = "admin";

        private const string SESSION_REFRESH_PROCEDURE = @"
CREATE PROCEDURE `sp_user_session_refresh_all`()
BEGIN
    -- The spans of the current pending and grace periods are counted again from the times they began.
    UPDATE `UserSession` SET
        `PendSpan` = CASE WHEN `State` = 5 AND `PendTime` IS NOT NULL THEN TIMESTAMPDIFF(SECOND, `PendTime`, NOW()) ELSE `PendSpan` END,
        `GraceSpan` = CASE WHEN `State` = 33 AND `GraceTime` IS NOT NULL THEN TIMESTAMPDIFF(SECOND, `GraceTime`, NOW()) ELSE `GraceSpan` END
    WHERE `State` & 1 = 1;
END";

        /// <summary>
        /// Opens the database of the connection string, creating it with its first rows when it does not exist.
        /// Every database type is opened with the MariaDB/MySQL provider, the one provider this server is built with.
        /// </summary>
        public GizmoDatabase(DatabaseType dbType, string connectionString, int commandTimeout)
        {
            DbType = dbType;
            ConnectionString = connectionString;
            CommandTimeout = commandTimeout;
            DefaultDbContext.SetDefaultConnection(connectionString, commandTimeout);

            using (var cx = new DefaultDbContext(connectionString, false))
            {
                if (cx.Database.EnsureCreated())
                {
                    // Operators belong to no user group (UserGroupId 0): only members' groups are rows of UserGroup.
                    cx.Database.ExecuteSqlRaw("ALTER TABLE `User` DROP FOREIGN KEY `FK_User_UserGroup_UserGroupId`");
                    Seed(cx);
                }
                CreateProcedures(cx);
            }
        }

        public DatabaseType DbType { get; }

        public string ConnectionString { get; }

        public int CommandTimeout { get; }

        public string DatabaseName => new MySqlConnectionStringBuilder(ConnectionString).Database;

        public DefaultDbContext GetDbContext() => new DefaultDbContext(ConnectionString, true);

        /// <summary>
        /// Writes an SQL dump of the database to the file (with the mariadb-dump client).
        /// </summary>
        public async Task BackupAsync(string fileName, CancellationToken ct = default)
        {
            var builder = new MySqlConnectionStringBuilder(ConnectionString);
            var startInfo = new ProcessStartInfo("mariadb-dump")
            {
                RedirectStandardError = true,
                UseShellExecute = false
            };
            foreach (var argument in new[] { "--host=" + builder.Server, "--port=" + builder.Port, "--user=" + builder.UserID,
                "--routines", "--single-transaction", "--result-file=" + fileName, builder.Database })
                startInfo.ArgumentList.Add(argument);
            startInfo.Environment["MYSQL_PWD"] = builder.Password;

            using var process = Process.Start(startInfo);
            string error = await process.StandardError.ReadToEndAsync(ct);
            await process.WaitForExitAsync(ct);
            if (process.ExitCode != 0)
                throw new InvalidOperationException($"Database backup failed: {error}");
        }

        /// <summary>
        /// The rows a new database needs: the first operator, the payment methods the code names by id
        /// (-1 cash, -2 credit card, -3 deposit, -4 points), a default user group with a default bill profile and rate.
        /// </summary>
        private static void Seed(DefaultDbContext cx)
        {

            cx.PaymentMethods.AddRange(
                new PaymentMethod { Id = -1, Name = "Cash", DisplayOrder = 1, IsEnabled = true, IsClient = false, IsManager = true },
                new PaymentMethod { Id = -2, Name = "Credit Card", DisplayOrder = 2, IsEnabled = true, IsClient = false, IsManager = true },
                new PaymentMethod { Id = -3, Name = "Deposit", DisplayOrder = 3, IsEnabled = true, IsClient = true, IsManager = true },
                new PaymentMethod { Id = -4, Name = "Points", DisplayOrder = 4, IsEnabled = true, IsClient = true, IsManager = true });

            var billProfile = new BillProfile { Name = "Default", CreatedTime = DateTime.Now };
            billProfile.BillRates.Add(new BillRate { IsDefault = true, Rate = 1, ChargeEvery = 1, ChargeAfter = 0 });
            cx.BillProfiles.Add(billProfile);
            cx.SaveChanges();

            var userGroup = new UserGroup { Name = "Members", IsDefault = true, BillProfileId = billProfile.Id, CreatedTime = DateTime.Now };
            cx.UserGroups.Add(userGroup);
            cx.SaveChanges();

            var salt = cx.GetNewSalt();
            var admin = new UserOperator
            {
                Username = DEFAULT_OPERATOR_USERNAME,
                FirstName = "Administrator",
                Guid = Guid.NewGuid(),
                UserGroupId = userGroup.Id,
                ShiftOptions = SharedLib.ShiftOption.SingleUserSingleShift,
                CreatedTime = DateTime.Now,
                UserCredential = new UserCredential
                {
                    Salt = salt,
                    Password = cx.GetHashedPassword(DEFAULT_OPERATOR_PASSWORD, salt)
                },
                // The claims the web API, report and manager access policies demand.
                Permissions =
                {
                    new UserPermission { Type = "WebApi", Value = "*" },
                    new UserPermission { Type = "Reports", Value = "*" },
                    new UserPermission { Type = "Manager", Value = "*" }
                }
            };
            cx.UsersOperator.Add(admin);
            cx.SaveChanges();
        }

        private static void CreateProcedures(DefaultDbContext cx)
        {
            var exists = cx.Database.SqlQueryRaw<int>(
                "SELECT COUNT(*) AS `Value` FROM information_schema.ROUTINES WHERE ROUTINE_SCHEMA = DATABASE() AND ROUTINE_NAME = {0}",
                "sp_user_session_refresh_all").AsEnumerable().First();
            if (exists == 0)
                cx.Database.ExecuteSqlRaw(SESSION_REFRESH_PROCEDURE);
        }
    }
}
