using System;

namespace ServerService
{
    public enum BackupResultCode
    {
        OK,
        /// <summary>
        /// The database cannot be backed up now.
        /// </summary>
        NOTREADY,
        /// <summary>
        /// Another backup did not finish in time.
        /// </summary>
        TIMEOUT,
        FAILED
    }

    /// <summary>
    /// Outcome of a database backup: the file written, or why none was.
    /// </summary>
    [Serializable]
    public class BackupResult
    {
        public BackupResult(BackupResultCode code)
        {
            Code = code;
        }

        public BackupResult(string fileName, BackupResultCode code) : this(code)
        {
            FileName = fileName;
        }

        public BackupResult(Exception exception) : this(BackupResultCode.FAILED)
        {
            Exception = exception;
        }

        public BackupResultCode Code { get; }

        public string FileName { get; }

        public Exception Exception { get; }
    }

    /// <summary>
    /// A backup file and the time its name carries.
    /// </summary>
    [Serializable]
    public class BackupFileInfo
    {
        public string FileName { get; set; }

        public DateTime Date { get; set; }
    }

    /// <summary>
    /// What a backup archive holds (written into it as JSON).
    /// </summary>
    public class BackupInfo
    {
        public string DatabaseName { get; set; }

        public DateTime Time { get; set; }
    }
}
