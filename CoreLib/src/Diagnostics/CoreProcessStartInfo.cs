using System;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace CoreLib.Diagnostics
{
    /// <summary>
    /// Serializable launch settings; ToStartInfo turns them into a ProcessStartInfo.
    /// </summary>
    [DataContract, Serializable]
    public class CoreProcessStartInfo : SharedLib.PropertyChangedBase, ICoreProcessStartInfo
    {
        private string arguments;
        private bool createNoWindow;
        private string fileName;
        [NonSerialized] private string password;
        private string username;
        private bool useShellExecute;
        private string workingDirectory;
        private bool waitForTermination;

        /// <summary>
        /// Lets binary data saved before this field existed still load. New instances default to
        /// -1.
        /// </summary>
        [OptionalField(VersionAdded = 1)]
        private int waitTimeout = -1;

        public CoreProcessStartInfo() { }
        /// <summary>
        /// Copies only the directory, file and arguments; every other setting keeps its default.
        /// </summary>
        public CoreProcessStartInfo(ProcessStartInfo info)
        {
            if (info == null)
                throw new ArgumentNullException(nameof(info));
            this.WorkingDirectory = info.WorkingDirectory;
            this.FileName = info.FileName;
            this.Arguments = info.Arguments;
        }
        /// <summary>
        /// When Start Info is used, do we need to wait for operation to end
        /// </summary>
        [DataMember]
        public bool WaitForTermination
        {
            get => this.waitForTermination;
            set => this.SetProperty(ref this.waitForTermination, value, nameof(this.WaitForTermination));
        }

        [DataMember]
        public string FileName
        {
            get => this.fileName;
            set
            {
                // Surrounding whitespace is dropped and null stays null; Arguments trims the same
                // way.
                value = value?.Trim();
                this.SetProperty(ref this.fileName, value, nameof(this.FileName));
            }
        }

        [DataMember]
        public string WorkingDirectory
        {
            // Never returns null: an unset directory reads as empty.
            get => this.workingDirectory ?? string.Empty;
            set => this.SetProperty(ref this.workingDirectory, value, nameof(this.WorkingDirectory));
        }
        [DataMember]
        public string Arguments
        {
            get => this.arguments ?? string.Empty;
            set
            {
                value = value?.Trim();
                this.SetProperty(ref this.arguments, value, nameof(this.Arguments));
            }
        }
        [DataMember]
        public bool CreateNoWindow
        {
            get => this.createNoWindow;
            set => this.SetProperty(ref this.createNoWindow, value, nameof(this.CreateNoWindow));
        }

        [DataMember]
        public string Username
        {
            get => this.username;
            set => this.SetProperty(ref this.username, value, nameof(this.Username));
        }

        [IgnoreDataMember]
        public string Password
        {
            get => this.password;
            set => this.SetProperty(ref this.password, value, nameof(this.Password));
        }

        [DataMember]
        public bool UseShellExecute
        {
            get => this.useShellExecute;
            set => this.SetProperty(ref this.useShellExecute, value, nameof(this.UseShellExecute));
        }

        [DataMember]
        public int WaitTimeout
        {
            get => this.waitTimeout;
            set => this.SetProperty(ref this.waitTimeout, value, nameof(this.WaitTimeout));
        }

        /// <summary>
        /// Environment variables are expanded on each call, against the calling process's
        /// environment, so stored values keep their %NAME% form. A hidden window style follows
        /// CreateNoWindow. Username, Password and the wait settings are not carried over.
        /// </summary>
        public ProcessStartInfo ToStartInfo() => new ProcessStartInfo
        {
            FileName = this.FileName != null ? Environment.ExpandEnvironmentVariables(this.FileName) : this.FileName,
            Arguments = this.Arguments != null ? Environment.ExpandEnvironmentVariables(this.Arguments) : this.Arguments,
            WorkingDirectory = this.WorkingDirectory != null ? Environment.ExpandEnvironmentVariables(this.WorkingDirectory) : this.WorkingDirectory,
            CreateNoWindow = this.CreateNoWindow,
            WindowStyle = this.CreateNoWindow ? ProcessWindowStyle.Hidden : ProcessWindowStyle.Normal,
            UseShellExecute = this.UseShellExecute
        };
    }
}
