using Microsoft.AspNetCore.Mvc.Localization;

namespace ServerService.Services
{
    /// <summary>
    /// HTML translations of the shared view resources.
    /// </summary>
    public interface IHtmlViewLocalizerService
    {
        LocalizedHtmlString this[string key] { get; }

        LocalizedHtmlString GetLocalizedString(string key);

        string GetLocalizedStringValue(string key);
    }

    /// <summary>
    /// A source of scheduled work: LoadAsync reads its schedule, ProcessScheduledTasksAsync runs what is due.
    /// </summary>
    public interface ISheduledTaskProcessorService
    {
        Task LoadAsync(CancellationToken cancellationToken);

        Task ProcessScheduledTasksAsync(CancellationToken cancellationToken);
    }

    /// <summary>
    /// The scheduled database backup: its settings, cron schedule and run times.
    /// </summary>
    public sealed class BackupScheduledTask
    {
        public SharedLib.Configuration.ServiceBackupConfig Task { get; set; }

        public string Schedule { get; set; }

        public DateTime NextExecution { get; set; }

        public DateTime? PreviousExecution { get; set; }
    }
}
