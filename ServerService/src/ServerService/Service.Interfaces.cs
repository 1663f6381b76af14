using Gizmo.DAL.Entities;

using SharedLib;

using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace ServerService
{
    /// <summary>
    /// The server as the web controllers and plugins see it.
    /// </summary>
    public partial interface IGizmoService
    {
        event EventHandler<SettingsChangedEventArgs> SettingsChange;

        SharedLib.Configuration.ConfigurationRoot ConfigurationGet();

        IEnumerable<Setting> SettingGet(IEnumerable<Filter> filter);

        Task<BackupResult> BackupAsync(CancellationToken ct);

        List<BackupFileInfo> GetBackupFiles();

        void LogAddInformation(string message, LogCategories category);

        void LogAddError(string message, LogCategories category);

        void UserBalanceClose(int userId, int? balanceAdvisorUserId, IEnumerable<Payment>? payments, decimal? inputAmountToAccomodate, bool? requestRebalance, bool? closeGuestUserIfAny, HashSet<int>? specificSessions, HashSet<int>? specificInvoices);
    }

    /// <summary>
    /// The server's event log.
    /// </summary>
    public interface IGizmoServiceLog
    {
    }

    /// <summary>
    /// Licence and subscription state of the server.
    /// </summary>
    public interface ILicenseManagmentService
    {
    }

    /// <summary>
    /// The server's settings file.
    /// </summary>
    public interface IConfigurableService
    {
    }

    /// <summary>
    /// Applications, their executables and tasks.
    /// </summary>
    public interface IApplicationExecutablesRepository
    {
    }

    /// <summary>
    /// Products, their groups and prices.
    /// </summary>
    public interface IProductsRepository
    {
    }

    /// <summary>
    /// Database backups.
    /// </summary>
    public interface IBackupService
    {
    }
}
