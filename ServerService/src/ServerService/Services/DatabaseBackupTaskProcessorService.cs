/*
 * Keeps at most one daily database backup job, built from the service's backup configuration and
 * run when it is due. LoadAsync must run first. It rebuilds the job from scratch and turns the
 * configured time into a cron expression. If the newest backup file is older than the last
 * scheduled run, it marks the job due at once as a catch-up. ProcessScheduledTasksAsync is then
 * called repeatedly, and when the job is due it records the run, computes the next cron occurrence
 * and awaits the backup. Both methods share _databaseBackupScheduledTask, which stays null when
 * backups are disabled, no time is set or the schedule cannot be used.
 */
using CoreLib;
using Gizmo;
using Microsoft.AspNetCore.SignalR;
using static ServerService.Reports;
using SharedLib;
using SharedLib.Configuration;

namespace ServerService.Services
{
    public class DatabaseBackupTaskProcessorService : ISheduledTaskProcessorService
    {
        readonly IGizmoService _service;
        /// <summary>
        /// Null means nothing is scheduled, and ProcessScheduledTasksAsync then does nothing.
        /// </summary>
        private BackupScheduledTask? _databaseBackupScheduledTask;

        public DatabaseBackupTaskProcessorService(IGizmoService service)
        {
            _service = service;
        }

        public Task LoadAsync(CancellationToken cancellationToken)
        {
            // Cleared first, so a reload with backups disabled, or a load that throws before the
            // job is built, leaves nothing scheduled.
            _databaseBackupScheduledTask = null;

            try
            {
                DateTime dtNow = DateTime.Now;

                SharedLib.Configuration.ConfigurationRoot configurationRoot = _service.ConfigurationGet();

                var databaseBackupSettings = configurationRoot.Service.Backup;

                if (databaseBackupSettings?.IsEnabled == true)
                {
                    if (databaseBackupSettings.Time is not null)
                    {
                        _databaseBackupScheduledTask = new BackupScheduledTask
                        {
                            Task = databaseBackupSettings
                        };

                        var hourS = databaseBackupSettings.Time.Value.Hours.ToString();
                        var minuteS = databaseBackupSettings.Time.Value.Minutes.ToString();
                        // Five-field cron with minute first, then hour, firing every day. A
                        // configured time of 02:30 gives "30 2 * * *". Only the Hours and Minutes
                        // components of the time are used.
                        _databaseBackupScheduledTask.Schedule = minuteS + " " + hourS +" * * *";
                    }
                }

                if (_databaseBackupScheduledTask is not null)
                {
                    try
                    {
                        CronSchedule cron = new CronSchedule(_databaseBackupScheduledTask.Schedule);
                        // Set here as the normal next run, and overwritten below when a catch-up
                        // backup is needed.
                        _databaseBackupScheduledTask.NextExecution = cron.NextRun(dtNow);

                        // The scheduled run that the cron reports as last, counted from one minute
                        // before now; a backup older than this one is treated as missed.
                        DateTime dtLastRun = cron.LastRun(dtNow.AddMinutes(-1));
                        // Check if the last backup has been created
                        DateTime? lastBackupDateTime = GetLastBackupDate();

                        if (lastBackupDateTime is null || lastBackupDateTime < dtLastRun)
                        {
                            // No backup since the last scheduled run, schedule one to run now.
                            _databaseBackupScheduledTask.NextExecution = DateTime.Now;
                        }
                    }
                    catch (Exception exInner)
                    {
                        // A schedule that cannot be parsed disables the job rather than leaving it
                        // half built.
                        _databaseBackupScheduledTask = null;
                        _service.LogAddError("Parse cron expression error: " + exInner.Message, LogCategories.System);
                    }
                }
            }
            catch (Exception ex)
            {
                _service.LogAddError("An error occurred while loading database backup task processor service: " + ex.Message, LogCategories.System);
            }

            return Task.CompletedTask;
        }

        public async Task ProcessScheduledTasksAsync(CancellationToken cancellationToken)
        {
            if (_databaseBackupScheduledTask is not null)
            {
                DateTime dtNow = DateTime.Now;
                // Due when NextExecution compares at or before now; a catch-up set by LoadAsync is
                // due on the first call.
                if (_databaseBackupScheduledTask.NextExecution.CompareToMinute(dtNow) <= 0)
                {
                    // Comparing PreviousExecution with now through CompareToMinute stops a second
                    // call in the same window from starting another backup.
                    if (_databaseBackupScheduledTask.PreviousExecution == null
                        || _databaseBackupScheduledTask.PreviousExecution.Value.CompareToMinute(dtNow) != 0)
                    {
                        // NextExecution moves forward before the backup is awaited, so the job is
                        // rescheduled even if BackupAsync throws. That exception is not caught
                        // here and reaches the caller.
                        _databaseBackupScheduledTask.PreviousExecution = dtNow;
                        CronSchedule cron = new CronSchedule(_databaseBackupScheduledTask.Schedule);
                        _databaseBackupScheduledTask.NextExecution = cron.NextRun(dtNow);

                        _service.LogAddInformation(
                            $"Background task executed at {dtNow} rescheduled for {_databaseBackupScheduledTask.NextExecution}", LogCategories.System);

                        await ProcessDatabaseBackupTaskAsync(cancellationToken);
                    }
                }
            }
        }

        private async Task ProcessDatabaseBackupTaskAsync(CancellationToken cancellationToken)
        {
            await _service.BackupAsync(cancellationToken);
        }


        private DateTime? GetLastBackupDate()
        {
            List<BackupFileInfo> backupFileInfos = _service.GetBackupFiles();
            // Newest file by Date, or null when the service lists no backup files.
            BackupFileInfo? backupFileInfo = backupFileInfos.OrderByDescending(a => a.Date).FirstOrDefault();

            if (backupFileInfo is not null)
            {
                return backupFileInfo.Date;
            }

            return null;
        }
    }
}
