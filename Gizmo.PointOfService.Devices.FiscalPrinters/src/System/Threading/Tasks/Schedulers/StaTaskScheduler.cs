using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace System.Threading.Tasks.Schedulers
{
    /// <summary>
    /// Runs tasks on a fixed set of dedicated threads, single-threaded apartments on Windows, so a
    /// COM driver is always called from the thread that created it.
    /// </summary>
    public sealed class StaTaskScheduler : TaskScheduler, IDisposable
    {
        private readonly BlockingCollection<Task> _tasks = new();
        private readonly List<Thread> _threads;

        public StaTaskScheduler(int numberOfThreads)
        {
            if (numberOfThreads < 1)
                throw new ArgumentOutOfRangeException(nameof(numberOfThreads));

            _threads = Enumerable.Range(0, numberOfThreads).Select(_ =>
            {
                var thread = new Thread(() =>
                {
                    foreach (var task in _tasks.GetConsumingEnumerable())
                        TryExecuteTask(task);
                })
                { IsBackground = true };
                if (OperatingSystem.IsWindows())
                    thread.SetApartmentState(ApartmentState.STA);
                return thread;
            }).ToList();

            _threads.ForEach(t => t.Start());
        }

        public override int MaximumConcurrencyLevel => _threads.Count;

        protected override void QueueTask(Task task) => _tasks.Add(task);

        protected override IEnumerable<Task> GetScheduledTasks() => _tasks.ToArray();

        /// <summary>
        /// Inline only on the scheduler's own threads.
        /// </summary>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) =>
            _threads.Contains(Thread.CurrentThread) && TryExecuteTask(task);

        public void Dispose()
        {
            _tasks.CompleteAdding();
            foreach (var thread in _threads)
                thread.Join();
            _tasks.Dispose();
        }
    }
}
