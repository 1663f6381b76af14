/*
 * Opens and closes the service's database session and seeds startup state from stored settings.
 * OnDbInitialize builds the database object from the configured type, connection string and
 * timeout, and registers change notifications for the listed entity types. OnDbDataInitialize runs
 * after that: it trims the log table, restores the previous run's end, up and start times, makes
 * sure an RSA key setting exists, and then records this process's start time. OnDbDeInitialize
 * saves a shutdown time if a session is open and always clears the DbInitialized flag.
 */
namespace ServerService
{
    using Gizmo;
    using Gizmo.DAL;
    using Gizmo.DAL.Contexts;
    using Gizmo.DAL.Entities;
    using Gizmo.Server.Services;
    using Gizmo.Server.Services.Repositories;
    using MessagePack;
    using Microsoft.AspNetCore.SignalR;
    using Microsoft.AspNetCore.SignalR.Client;
    using Microsoft.Extensions.Logging;
    using SharedLib;
    using SharedLib.Configuration;
    using System;
    using System.Collections.Concurrent;
    using System.ComponentModel.Composition;
    using Microsoft.EntityFrameworkCore;
    using System.Diagnostics;
    using System.Globalization;
    using System.Security.Cryptography;

    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, Microsoft.Extensions.Hosting.IHostedService,
        IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService,
        IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository,
        IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService,
        IDatabaseTransactionsService
    {
        private void OnDbInitialize()
        {
            // A second call without a deinitialize in between throws. The flag is set only on the
            // last line, so an exception thrown partway leaves it false.
            if (DbInitialized)
            {
                throw new ArgumentException("Database already initialized");
            }
            var cfg = DatabaseConfiguration;
            // Set before the database object exists, so every context created afterwards raises
            // entity events for the notification registrations below.
            DefaultDbContext.RaiseAllEntityEvents = true;
            Database = new GizmoDatabase(cfg.DbType, cfg.DbConnectionString, cfg.CommandTimeout);

            RegisterNotification<Gizmo.DAL.Entities.Icon>();
            RegisterNotification<Gizmo.DAL.Entities.HostLayoutGroup>();
            RegisterNotification<Gizmo.DAL.Entities.HostLayoutGroupImage>();
            RegisterNotification<Gizmo.DAL.Entities.HostGroup>();
            RegisterNotification<Gizmo.DAL.Entities.UserGroup>();
            RegisterNotification<Gizmo.DAL.Entities.Log>();
            RegisterNotification<Gizmo.DAL.Entities.AppEnterprise>();
            RegisterNotification<Gizmo.DAL.Entities.AppCategory>();
            RegisterNotification<Gizmo.DAL.Entities.App>();
            RegisterNotification<Gizmo.DAL.Entities.AppRating>();
            RegisterNotification<Gizmo.DAL.Entities.AppStat>();
            RegisterNotification<Gizmo.DAL.Entities.AppGroup>();
            RegisterNotification<Gizmo.DAL.Entities.SecurityProfile>();
            RegisterNotification<Gizmo.DAL.Entities.News>();
            RegisterNotification<Gizmo.DAL.Entities.Feed>();
            RegisterNotification<Gizmo.DAL.Entities.Variable>();
            RegisterNotification<Gizmo.DAL.Entities.PluginLibrary>();
            RegisterNotification<Gizmo.DAL.Entities.Tax>();
            RegisterNotification<Gizmo.DAL.Entities.MonetaryUnit>();
            RegisterNotification<Gizmo.DAL.Entities.BillProfile>();
            RegisterNotification<Gizmo.DAL.Entities.ProductGroup>();
            RegisterNotification<Gizmo.DAL.Entities.Product>();
            RegisterNotification<Gizmo.DAL.Entities.ProductTime>();
            RegisterNotification<Gizmo.DAL.Entities.ProductBundle>();
            RegisterNotification<Gizmo.DAL.Entities.Attribute>();
            RegisterNotification<Gizmo.DAL.Entities.UserAttribute>();
            RegisterNotification<Gizmo.DAL.Entities.UserPermission>();
            RegisterNotification<Gizmo.DAL.Entities.DepositTransaction>();
            RegisterNotification<Gizmo.DAL.Entities.StockTransaction>();
            RegisterNotification<Gizmo.DAL.Entities.ProductOrder>();
            RegisterNotification<Gizmo.DAL.Entities.PresetTimeSale>();
            RegisterNotification<Gizmo.DAL.Entities.PresetTimeSaleMoney>();
            RegisterNotification<Gizmo.DAL.Entities.Register>();
            RegisterNotification<Gizmo.DAL.Entities.Shift>();
            RegisterNotification<Gizmo.DAL.Entities.AssetType>();
            RegisterNotification<Gizmo.DAL.Entities.Asset>();
            RegisterNotification<Gizmo.DAL.Entities.AssetTransaction>();
            RegisterNotification<Gizmo.DAL.Entities.Invoice>();
            RegisterNotification<Gizmo.DAL.Entities.PaymentMethod>();
            RegisterNotification<Gizmo.DAL.Entities.AppExeImage>();
            RegisterNotification<Gizmo.DAL.Entities.AppImage>();
            RegisterNotification<Gizmo.DAL.Entities.ProductImage>();
            RegisterNotification<Gizmo.DAL.Entities.AssistanceRequestType>();
            RegisterNotification<Gizmo.DAL.Entities.AssistanceRequest>();

            // Runs after all registrations and before the flag is set.
            ProtoSetup.InitTypes();

            DbInitialized = true;
        }

        private void OnDbDataInitialize()
        {

            // Despite its name, this is the number of log records to keep. The SQL deletes only
            // the excess above it.
            const int MAX_DELETE = 1000;
            try
            {
                Logger.LogInformation("Enforcing maximum log records to {maxRecords}.", MAX_DELETE);
                // Runs in its own context and try block, so a failed trim is logged and startup
                // carries on with the settings below.
                using (var dbLog = GetDbNonProxyContext())
                {
                    // A timeout of 0 removes the limit, so a large delete is not cut off partway.
                    dbLog.Database.SetCommandTimeout(0);
                    // Counts the Log rows and, when there are more than MAX_RECORDS, deletes the
                    // oldest by ascending LogId. For example, 1500 rows with a cap of 1000 gives
                    // OVER_LIMIT 500, and the 500 lowest LogIds are removed.
                    int totalDeleted = dbLog.Database.ExecuteSqlRaw(@"
DECLARE @CURRENT_RECORDS AS INT = 0; 
SELECT @CURRENT_RECORDS = COUNT(*) FROM Log;
IF(@CURRENT_RECORDS > @MAX_RECORDS) 
BEGIN;
DECLARE @OVER_LIMIT AS INT = @CURRENT_RECORDS - @MAX_RECORDS;
IF @OVER_LIMIT > 0 
WITH LOG_EXPRESSION AS (SELECT TOP (@OVER_LIMIT) * FROM [Log] ORDER BY LogId ASC) DELETE FROM LOG_EXPRESSION;
SELECT @OVER_LIMIT;
END;",
                        new MySqlConnector.MySqlParameter("MAX_RECORDS", MAX_DELETE));
                    // Here totalDeleted is the row count that ExecuteSqlRaw reports, and it is
                    // logged only when positive.
                    if (totalDeleted > 0)
                    {
                        Logger.LogTrace("Total log records removed {numRecords}.", totalDeleted);
                    }
                }
            }
            catch (Exception err)
            {
                Logger.LogError(err, "Failed to enforce maximum log records.");
            }
            // Each stored time is parsed with the invariant culture. A missing or unparsable
            // setting leaves the matching property as it was.
            if (this.SettingTryGet(SETTINGS_END_TIME_KEY, out string value) &&
                DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dvalue))
            {
                LastEndTime = dvalue;
            }

            if (this.SettingTryGet(SETTINGS_LAST_UP_TIME_KEY, out value) &&
    DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out dvalue))
            {
                LastUpTime = dvalue;
            }

            // This read must happen before the write at the end of the method. LastStartTime
            // therefore holds the previous run's start, not this one's.
            if (this.SettingTryGet(SETTINGS_START_TIME_KEY, out value) &&
                DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out dvalue))
            {
                LastStartTime = dvalue;
            }
            this.SettingTryGet(SETTINGS_PRIVATE_KEY, out string pkey);
            // A key is generated only when the setting is missing or blank, so an existing key
            // survives restarts. The XML includes the private parameters and is stored under
            // "SECURITY".
            if (string.IsNullOrWhiteSpace(pkey))
            {
               using var rsa = new RSACryptoServiceProvider(2048);
               SettingSet(SETTINGS_PRIVATE_KEY, rsa.ToXmlString(true), "SECURITY");
            }
            // Overwrites the start-time setting with this process's start time, formatted with the
            // invariant culture to match the parsing above.
            SettingSafeSet(SETTINGS_START_TIME_KEY, Process.GetCurrentProcess().StartTime.ToString(CultureInfo.InvariantCulture), null);
            HostSetProperties();
        }

        private void OnDbDeInitialize()
        {
            try
            {

                // The shutdown time is written only when a session is open, since settings need
                // the database.
                if (DbInitialized)
                {
                    //Guardar la última fecha de apagado
                    SettingSet(SETTINGS_END_TIME_KEY, InternalDate.CultureInvariantNow, null);
                }
            }
            catch (Exception ex)
            {
                // A failure is logged rather than rethrown, so shutdown continues.
                LogAddError("Database deinitialization failed", ex, LogCategories.SERVICE);
            }
            finally
            {
                // Cleared even after a failure, which lets OnDbInitialize run again without
                // throwing.
                DbInitialized = false;
            }

        }
    }

}
