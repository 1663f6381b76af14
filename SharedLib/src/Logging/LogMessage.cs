/*
 * Serializable log entry whose setters all raise property-change notifications. LogMessage renders
 * it as multi-line text for text providers. Module never reads back as null, because a default
 * ApplicationModule(true) is created on first read when none is set.
 */
namespace SharedLib.Logging
{
    using System;
    using System.Text;

    using SharedLib.Configuration;

    [Serializable]
    public abstract class LogMessageBase : ItemBase
    {
        private DateTime time;
        private string text;
        private Exception exception;
        private LogCategories category;
        private EventTypes type;
        private ApplicationModule module;
        private int hostNumber;
        private string host;
        public ApplicationModule Module
        {
            get
            {
                // Created lazily, so ToString can rely on Module being non-null.
                if (module == null)
                {
                    module = new ApplicationModule(true);
                }
                return this.module;
            }
            set
            {
                this.module = value;
                this.RaisePropertyChanged("Module");
            }
        }

        public DateTime Time
        {
            get
            {
                return this.time;
            }
            set
            {
                this.time = value;
                this.RaisePropertyChanged("Time");
            }
        }

        public string Message
        {
            get
            {
                return this.text;
            }
            set
            {
                this.text = value;
                this.RaisePropertyChanged("Message");
            }
        }

        public EventTypes Type
        {
            get
            {
                return this.type;
            }
            set
            {
                this.type = value;
                this.RaisePropertyChanged("Type");
            }
        }

        public LogCategories Category
        {
            get
            {
                return this.category;
            }
            set
            {
                this.category = value;
                this.RaisePropertyChanged("Category");
            }
        }

		public string Host
        {
            get
            {
                return this.host;
            }
            set
            {
                this.host = value;
                this.RaisePropertyChanged("Host");
            }
        }

        public int HostNumber
        {
            get
            {
                return this.hostNumber;
            }
            set
            {
                this.hostNumber = value;
                this.RaisePropertyChanged("HostNumber");
            }
        }

        public Exception Exception
        {
            get
            {
                return this.exception;
            }
            set
            {
                this.exception = value;
                this.RaisePropertyChanged("Exception");
            }
        }
    }

	[Serializable]
	public class LogMessage : LogMessageBase, ILogMessage
	{
		public LogMessage()
		{
		}

        #region Overrides
        /// <summary>
        /// Adds nothing for a null exception. Otherwise it adds a blank line, then the full
        /// exception text including inner exceptions and stack trace.
        /// </summary>
        private void AppendException(Exception ex, StringBuilder sb)
        {
            if (ex != null)
            {
                sb.AppendLine();
                sb.AppendLine(ex.ToString());
            }
        }

        /// <summary>
        /// Produces one line each for Id, Message, Time, Category, Type, Source (the Host) and
        /// Module type, then any exception.
        /// </summary>
        public override string ToString()
        {
            try
            {
                var builder = new StringBuilder();
                builder.AppendLine("Id: " + this.ID.ToString());
                builder.AppendLine("Message: " + Message);
                // DateTime.ToString follows the current culture, so the time format depends on the
                // machine running it.
                builder.AppendLine("Time: " + Time.ToString());
                builder.AppendLine("Category: " + Category.ToString());
                builder.AppendLine("Type: " + Type.ToString());
                builder.AppendLine("Source: " + this.Host);
                builder.AppendLine("Module: " + this.Module.ModuleType.ToString());
                AppendException(Exception, builder);
                return builder.ToString();
            }
            catch
            {
                // Any exception while building the text is swallowed, and this fixed text is
                // returned instead.
                return "Invalid Log Message";
            }
        } 
        #endregion
    }
}
