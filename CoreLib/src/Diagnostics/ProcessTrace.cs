/*
 * Watches system-wide process starts and stops through two WMI event subscriptions and republishes
 * them as ProcessCreated and ProcessExited events that carry CoreProcess objects. Queries and
 * watchers are created lazily on first use. Setting IsEnabled to true attaches the handlers and
 * starts both watchers, and setting it to false detaches and stops them; the constructor can
 * enable tracing at once. Each WMI event is parsed field by field into a CoreProcess, passed
 * through the overridable OnProcessStart or OnProcessExit, and delivered to each subscriber on its
 * own thread-pool task. Exceptions while building an event go to ErrorEvent, which is dispatched
 * the same way.
 */
using SharedLib;
using System;
using System.Management;
using System.Threading.Tasks;

namespace CoreLib.Diagnostics
{
    public class ProcessTrace : PropertyChangedNotificator, IDisposable
    {
        /// <summary>
        /// Records whether the watchers are running. The IsEnabled setter compares it with the new
        /// value so that repeated sets do not subscribe or start twice.
        /// </summary>
        private bool isEnabled;
        public event ProcessEventDelegate ProcessCreated;
        public event ProcessEventDelegate ProcessExited;
        public event ExceptionEventDelegate ErrorEvent;

        private WqlEventQuery createQuery;
        private WqlEventQuery exitQuery;

        private ManagementEventWatcher createWatcher;
        private ManagementEventWatcher exitWatcher;

        public ProcessTrace() : this(false) { }
        public ProcessTrace(bool autoEnable)
        {
            this.IsEnabled = autoEnable;
        }

        protected WqlEventQuery CreateQuery
        {
            get
            {
                if (this.createQuery == null)
                    this.createQuery = new WqlEventQuery("SELECT * FROM Win32_ProcessStartTrace");
                return this.createQuery;
            }
        }

        protected WqlEventQuery ExitQuery
        {
            get
            {
                if (this.exitQuery == null) 
                    this.exitQuery = new WqlEventQuery("SELECT * FROM Win32_ProcessStopTrace");
                return this.exitQuery;
            }
        }

        /// <summary>
        /// Built lazily over CreateQuery. Dispose also goes through this getter, so disposing a
        /// tracer that was never enabled creates watchers just to stop and dispose them.
        /// </summary>
        protected  ManagementEventWatcher CreateWatcher
        {
            get
            {
                if (this.createWatcher == null)
                    this.createWatcher = new ManagementEventWatcher(CreateQuery);
                return this.createWatcher;
            }
        }
        protected ManagementEventWatcher ExitWatcher
        {
            get
            {
                if (this.exitWatcher == null)
                    this.exitWatcher = new ManagementEventWatcher(ExitQuery);
                return this.exitWatcher;
            }
        }
        /// <summary>
        /// Enable or disable process trace
        /// </summary>
        public bool IsEnabled
        {
            get => this.isEnabled;
            set
            {
                // The previous value decides the action. Only a change from false to true
                // subscribes and starts, and only a change from true to false unsubscribes and
                // stops. Setting the same value again only raises PropertyChanged.
                var old = this.isEnabled;
                this.isEnabled = value;
                if (value && !old)
                {
                    // Handlers are attached before Start, so events that arrive right after the
                    // watcher starts already have a handler.
                    this.CreateWatcher.EventArrived += this.StartEvent;
                    this.ExitWatcher.EventArrived += this.StopEvent;
                    this.CreateWatcher.Start();
                    this.ExitWatcher.Start();
                }
                else if (!value & old)
                {
                    this.CreateWatcher.EventArrived -= this.StartEvent;
                    this.ExitWatcher.EventArrived -= this.StopEvent;
                    this.CreateWatcher.Stop();
                    this.ExitWatcher.Stop();
                }
                this.RaisePropertyChanged(nameof(this.IsEnabled));
            }
        }

        void RaiseProcessStart(ICoreProcess process)
        {
            // Nothing is raised when there are no subscribers or when the process is null.
            if (this.ProcessCreated != null & process != null)
            {
                // Each listener runs separately on the thread pool, so subscribers run
                // concurrently, in no fixed order, and the caller does not wait for them. A fault
                // in one listener is observed by the OnlyOnFaulted continuation and does not stop
                // the others.
                Delegate[] delegates = this.ProcessCreated.GetInvocationList();
                foreach (ProcessEventDelegate listener in delegates)
                    Task.Run(new Action(() => listener(this, process)))
                        .ContinueWith(t => { var err = t.IsFaulted; }, TaskContinuationOptions.OnlyOnFaulted)
                        .ConfigureAwait(false);
            }
        }
        void RaiseProcessExit(ICoreProcess process)
        {
            if (this.ProcessExited != null & process != null)
            {
                Delegate[] delegates = this.ProcessExited.GetInvocationList();
                foreach (ProcessEventDelegate listener in delegates)
                    Task.Run(new Action(() => listener(this, process)))
                        .ContinueWith(t => { var err = t.IsFaulted; }, TaskContinuationOptions.OnlyOnFaulted)
                        .ConfigureAwait(false);
            }
        }
        void RaiseErrorEvent(Exception exception)
        {
            if (this.ErrorEvent != null & exception != null)
            {
                // A single ExceptionEventArgs instance is shared by all listeners.
                var args = new ExceptionEventArgs(exception);
                Delegate[] delegates = this.ErrorEvent.GetInvocationList();
                foreach (ExceptionEventDelegate listener in delegates)
                    Task.Run(new Action(() => listener(this, args)))
                        .ContinueWith(t => { var err = t.IsFaulted; }, TaskContinuationOptions.OnlyOnFaulted)
                        .ConfigureAwait(false);
            }
        }

        private void StartEvent(object sender, EventArrivedEventArgs e)
        {
            try
            {
                // Each property is read in its own try block. A missing or unconvertible value
                // leaves just that field at its default (0, an empty name, or the local receive
                // time), and the other fields are still parsed.
                int parentId = 0;
                int id = 0, session = 0;
                var started = DateTime.Now;
                string name = string.Empty;
                try { name = e.NewEvent.GetPropertyValue("ProcessName").ToString(); } catch (Exception) { }
                try { id = Convert.ToInt32(e.NewEvent.GetPropertyValue("ProcessID")); } catch (Exception) { }
                try { parentId = Convert.ToInt32(e.NewEvent.GetPropertyValue("ParentProcessID")); } catch (Exception) { }
                try { session = Convert.ToInt32(e.NewEvent.GetPropertyValue("SessionID")); } catch (Exception) { }
                // TIME_CREATED is a FILETIME count of 100-nanosecond ticks since 1601 UTC, and
                // FromFileTime converts it to local time.
                try { started = DateTime.FromFileTime(Convert.ToInt64(e.NewEvent.GetPropertyValue("TIME_CREATED"))); } catch (Exception) { }
                var evProc = new CoreProcess(false, 0, parentId, id, name, session, started, DateTime.MinValue);
                this.OnProcessStart(evProc);
            }
            catch (Exception ex)
            {
                this.RaiseErrorEvent(ex);
            }
        }
        private void StopEvent(object sender, EventArrivedEventArgs e)
        {
            try
            {
                int parentId = 0, id = 0, session = 0;
                // Never read from the event, so stop notifications always carry exit code 0.
                int exitCode = 0;
                string name = string.Empty;
                DateTime started = DateTime.Now;
                try { name = e.NewEvent.GetPropertyValue("ProcessName").ToString(); } catch (Exception) { }
                try { id = Convert.ToInt32(e.NewEvent.GetPropertyValue("ProcessID")); } catch (Exception) { }
                try { parentId = Convert.ToInt32(e.NewEvent.GetPropertyValue("ParentProcessID")); } catch (Exception) { }
                try { session = Convert.ToInt32(e.NewEvent.GetPropertyValue("SessionID")); } catch (Exception) { }
                try { started = DateTime.FromFileTime(Convert.ToInt64(e.NewEvent.GetPropertyValue("TIME_CREATED"))); } catch (Exception) { }
                // Unlike the start path, the parsed time goes in the second date slot and
                // DateTime.MinValue goes in the first.
                var evProc = new CoreProcess(true, exitCode, parentId, id, name, session, DateTime.MinValue, started);
                this.OnProcessExit(evProc);
            }
            catch (Exception ex)
            {
                this.RaiseErrorEvent(ex);
            }
        }
        /// <summary>
        /// Overridable hook between parsing and dispatch. An override that skips the base call
        /// suppresses ProcessCreated.
        /// </summary>
        protected virtual void OnProcessStart(ICoreProcess process)
        {
            this.RaiseProcessStart(process);
        }
        protected virtual void OnProcessExit(ICoreProcess process)
        {
            this.RaiseProcessExit(process);
        }
        /// <summary>
        /// Stops and disposes both watchers and ignores any exception. The handlers stay attached,
        /// and isEnabled is not reset.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.CreateWatcher.Stop();
                this.ExitWatcher.Stop();
                this.CreateWatcher.Dispose();
                this.ExitWatcher.Dispose();
            }
            catch { }
        }
    }
}
