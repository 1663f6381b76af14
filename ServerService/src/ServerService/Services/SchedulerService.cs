/*
 * Runs scheduled task processors in the background. At start and on every settings change, all
 * processors are reloaded, but only after the tasks already running have finished. Once loading is
 * done, a loop starts each processor's scheduled-task run every minute and keeps those tasks in a
 * shared list. Three semaphores guard the shared state: one for the loaded flag and loader count,
 * one for the task list, and one that lets only one reload load processors at a time. Load errors
 * are logged, not thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using SharedLib;

namespace ServerService.Services
{
    public sealed class SchedulerService : BackgroundService
    {
        private const int PROCESSING_FINISH_WAIT_TIME_MS = 500;
        /// <summary>
        /// Each loop pass waits this long, so new processing runs start about once a minute.
        /// </summary>
        private const int SCHEDULER_LOOP_WAIT_TIME_MS = 60000;

        private readonly IGizmoService _service;
        private readonly IEnumerable<ISheduledTaskProcessorService> _scheduledTaskProcessorService;
        /// <summary>
        /// Makes reload passes load processors one at a time, never two reloads at once.
        /// </summary>
        private readonly SemaphoreSlim LOAD_LOCK = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim LOADFLAG_LOCK = new SemaphoreSlim(1, 1);
        private readonly SemaphoreSlim TASK_LOCK = new SemaphoreSlim(1, 1);
        private readonly List<Task> _tasks = new List<Task>();
        /// <summary>
        /// With an infinite timeout, WaitAsync returns true or throws on cancellation, so the
        /// acquired checks below do not see false.
        /// </summary>
        private readonly TimeSpan _waitTime = Timeout.InfiniteTimeSpan;

        private bool _loaded = false;
        /// <summary>
        /// Counts reloads in progress; _loaded becomes true only when the last one finishes. For
        /// example, two overlapping settings changes raise it to 2, and the loop starts jobs again
        /// only after both have brought it back to 0.
        /// </summary>
        private int _loaders = 0;

        public SchedulerService(IGizmoService service, IEnumerable<ISheduledTaskProcessorService> scheduledTaskProcessorService)
        {
            _service = service;
            _scheduledTaskProcessorService = scheduledTaskProcessorService;

            // Every settings change raised by the service triggers a reload.
            _service.SettingsChange += OnServiceSettingsChange;
        }

        private async Task LoadProcessors(CancellationToken cancellationToken)
        {
            try
            {
                // set flags
                var acquired = await LOADFLAG_LOCK.WaitAsync(_waitTime, cancellationToken);
                if (acquired)
                {
                    // Clearing _loaded first stops the loop from starting new jobs during the wait
                    // and the reload.
                    _loaded = false;
                    _loaders++;
                    LOADFLAG_LOCK.Release();
                }

                // wait for running tasks
                var runningTasks = 999;
                while (runningTasks != 0)
                {
                    acquired = await TASK_LOCK.WaitAsync(_waitTime, cancellationToken);
                    if (acquired)
                    {
                        // Running tasks are those in the list that have not completed; the check
                        // repeats every 500 ms until none remain.
                        runningTasks = _tasks.Count - _tasks.Where(a => a.IsCompleted).Count();
                        TASK_LOCK.Release();
                    }

                    if (runningTasks != 0)
                    {
                       await Task.Delay(PROCESSING_FINISH_WAIT_TIME_MS, cancellationToken);
                    }
                }

                // load all
                acquired = await LOAD_LOCK.WaitAsync(_waitTime, cancellationToken);
                if (acquired)
                {
                    try
                    {
                        var loaders = new List<Task>();
                        foreach (var l in _scheduledTaskProcessorService)
                        {
                            loaders.Add(l.LoadAsync(cancellationToken));
                        }
                        // Processors load concurrently; if any load throws, WhenAll rethrows once
                        // all have finished, and the outer catch logs it.
                        await Task.WhenAll(loaders);
                    }
                    finally
                    {
                        // clear flag, also after a failed load, so later reloads are not blocked
                        acquired = await LOADFLAG_LOCK.WaitAsync(_waitTime, cancellationToken);
                        if (acquired)
                        {
                            _loaders--;
                            if (_loaders == 0) { _loaded = true; }
                            LOADFLAG_LOCK.Release();
                        }

                        LOAD_LOCK.Release();
                    }
                }
            }
            catch (Exception ex)
            {
                // Cancellation also ends up here, so a cancelled reload is logged as a failure.
                _service.LogAddError($"ShedulerService loading configuration failed: {ex.Message}", LogCategories.SHEDULERS);
            }
        }

        private void OnServiceSettingsChange(object sender, SettingsChangedEventArgs e)
        {
            // The returned task is not awaited, so the handler returns at once and the reload runs
            // on in the background.
            LoadProcessors(CancellationToken.None);
        }

        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            _service.LogAddInformation("ShedulerService is starting.", LogCategories.SHEDULERS);

            // load confgurations
            await LoadProcessors(cancellationToken);

            // Cancellation during the waits below throws out of the loop, so this callback is what
            // normally logs the stop.
            cancellationToken.Register(() =>
            {
                _service.LogAddInformation("ShedulerService is stopping.", LogCategories.SHEDULERS);
            });

            while (!cancellationToken.IsCancellationRequested)
            {
                var loaded = false;

                // check state
                var acquire = await LOADFLAG_LOCK.WaitAsync(_waitTime, cancellationToken);
                if (acquire)
                {
                    loaded = _loaded;
                    LOADFLAG_LOCK.Release();
                }

                // start jobs
                if (loaded)
                {
                    acquire = await TASK_LOCK.WaitAsync(_waitTime, cancellationToken);
                    if (acquire)
                    {
                        // Completed tasks are dropped before new ones are added, so the list holds
                        // only runs still in progress plus this pass's new ones.
                        CleanUpTasks();

                        foreach (var s in _scheduledTaskProcessorService)
                        {
                            // Each pass starts a new run for each processor even if its previous
                            // run is still going.
                            var task = s.ProcessScheduledTasksAsync(cancellationToken);
                            _tasks.Add(task);
                        }

                        TASK_LOCK.Release();
                    }
                }

                await Task.Delay(SCHEDULER_LOOP_WAIT_TIME_MS, cancellationToken);
            }

            _service.LogAddInformation("ShedulerService is stopping.", LogCategories.SHEDULERS);
        }

        private void CleanUpTasks()
        {
            // The completed tasks are copied to a list first, because removing from _tasks while
            // enumerating the query would throw.
            var copy = _tasks.Where(a => a.IsCompleted).ToList();
            foreach (var t in copy)
            {
                _tasks.Remove(t);
            }
        }
    }
}
