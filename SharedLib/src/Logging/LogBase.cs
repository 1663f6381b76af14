/*
 * Logging front end. Convenience overloads build a LogMessage from text, category and event type,
 * then hand it to the derived AddLogMessage on a thread-pool task, so callers return before
 * anything is written. A fault in the writer is observed and dropped. Two providers are exposed
 * with change notification, and only subclasses can assign them.
 */
namespace SharedLib.Logging
{
    using System;
    using SharedLib.Configuration;

	public abstract class LogBase : PropertyChangedNotificator
    {
        #region Variables

        #region Private
        /// <summary>
        /// Protected lock object that derived classes can share.
        /// </summary>
        protected object opLock = new object();
		private ILogProvider cacheLogProvider;
		private ILogProvider baseLogProvider;
        #endregion

        #endregion

        #region Properties

        #region Public

		public ILogProvider CacheLogProvider
		{
			get { return cacheLogProvider; }
			protected set
			{
				cacheLogProvider = value;
				RaisePropertyChanged("CacheLogProvider");
			}
		}

		public ILogProvider BaseLogProvider
		{
			get { return baseLogProvider; }
			protected set
			{
				baseLogProvider = value;
				RaisePropertyChanged("BaseLogProvider");
			}
		}

        #endregion

        #endregion

        #region Methods

        #region Virtual

		/// <summary>
		/// The null check runs on the caller's thread, so a null message raises at once instead of
		/// being lost inside the background task.
		/// </summary>
		public void AddMessage(ILogMessage message)
        {
            if (message == null)
            {
                throw new ArgumentNullException("message", "Log Message cannot be null.");
            }

            Async(AddLogMessage);

            #region Async Method

            // The local function captures message. The continuation runs only on a fault and marks
            // it observed.
            void Async(Action<ILogMessage> onTaskComplete) => _ = System.Threading.Tasks.Task.Run(() => onTaskComplete(message)).ContinueWith(t => { var ex = t.IsFaulted; }, 
                System.Threading.Tasks.TaskContinuationOptions.OnlyOnFaulted).ConfigureAwait(false);

            #endregion
        }

		public virtual void AddMessage(string message, string exeptionMessage, Exception exception, string stackTrace, LogCategories category, EventTypes logType, string host, IApplicationModule module)
		{
            // Time uses local time. The cast to ApplicationModule throws if another
            // IApplicationModule implementation is passed.
            var log = new LogMessage()
            {
                Message = message,
                Category = category,
                Type = logType,
                Time = DateTime.Now,
                Host = host,
                Module = (ApplicationModule)module,
                Exception = exception
            };

            AddMessage(log);
		}

		public virtual void AddMessage(string message, LogCategories category, EventTypes logType)
		{
			// Fills in the local machine name as host and a new ApplicationModule(true) as module.
			AddMessage(message, null, null, null, category, logType, Environment.MachineName, new ApplicationModule(true));
		}

		public virtual void AddInformation(string message, LogCategories category)
		{
			AddMessage(message, category, EventTypes.Information);
		}

		public virtual void AddWarning(string message, LogCategories category)
		{
			AddMessage(message, category, EventTypes.Warning);
		}

		public virtual void AddEvent(string message, LogCategories category)
		{
			AddMessage(message, category, EventTypes.Event);
		}

		public virtual void AddError(string informationMessage, Exception ex, LogCategories category)
		{
			AddMessage(informationMessage, null, ex, null, category, EventTypes.Error, Environment.MachineName, new ApplicationModule(true));
		}

		public virtual void AddError(string informationMessage, LogCategories category)
		{
			// Passes a null exception, so the message has no exception text.
			AddError(informationMessage, null, category);
		}

		public virtual void AddError(string informationMessage, Exception ex, LogCategories category, string hostName)
		{
			// Same as the three-argument AddError, but with the host name supplied by the caller.
			AddMessage(informationMessage, null, ex, null, category, EventTypes.Error, hostName, new ApplicationModule(true));
		}

        protected LogBase()
        {
        }

        #endregion

        #region Abstract
        protected abstract void AddLogMessage(ILogMessage message);
		#endregion

        #endregion
    }
}
