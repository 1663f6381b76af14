/*
 * Base for log providers. Open and Close do nothing, Get returns empty lists, and IsAvailable is
 * false unless overridden. Derived providers call the two guards to check whether their source is
 * open. IsClosed is always the negation of IsOpened.
 */
namespace SharedLib.Logging
{
    using System;
    using System.Collections.Generic;

    public abstract class LogProviderBase : PropertyChangedNotificator, ILogProvider
    {
        public abstract void AddMessage(ILogMessage message);

		public virtual void Open() { }

		public virtual void Close() { }

        public virtual void Remove(int messageId)
        {
            throw new NotImplementedException();
        }

        public virtual IEnumerable<LogMessage> Get()
        {
            return new List<LogMessage>();
        }

        public virtual IEnumerable<LogMessage> Get(EventTypes logType, LogCategories logCategory, TimeSpan logTimeSpan)
        {
            return new List<LogMessage>();
        }

		protected void ThrowIfNotOpened()
		{
			// Throws a plain Exception rather than a specific type, so callers must catch
			// Exception.
			if (!IsOpened)
			{
				throw new Exception("Provider source is not opened.");
			}
		}

		protected void ThrowIfOpened()
		{
			if (IsOpened)
			{
				throw new Exception("Provider source is already opened.");
			}
		}

		public virtual bool IsAvailable { get { return false; } }

		public virtual bool IsOpened { get; protected set; }

		public bool IsClosed { get { return !IsOpened; } }
    }
}
