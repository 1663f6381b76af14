namespace SharedLib.Tasks
{
    using System;
    using System.Diagnostics;
    using System.IO;

    public interface ITask
    {
        int ID { get; set; }
        string TaskName { get; set; }
        TaskType TaskType { get; set; }
        ActivationType Activation { get; set; }
        void Execute();
    }

    /// <summary>
    /// Start settings of a task; for junction and notification tasks some fields carry options.
    /// </summary>
    [Serializable]
    public class TaskStartInfo
    {
        public string FileName { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
        public bool WaitForTermination { get; set; }
        public bool CreateNoWindow { get; set; }
    }

    /// <summary>
    /// A task a host runs on its activation: a process, a directory junction, a script or a
    /// notification.
    /// </summary>
    [Serializable]
    public class Task : ITask
    {
        private TaskStartInfo startInfo;

        public int ID { get; set; }
        public string TaskName { get; set; }
        public TaskType TaskType { get; set; }
        public ActivationType Activation { get; set; }
        public int ScriptType { get; set; }
        public string Data { get; set; }

        public TaskStartInfo StartInfo
        {
            get { return startInfo ??= new TaskStartInfo(); }
            set { startInfo = value; }
        }

        /// <summary>
        /// Runs a process task or creates the junction of a junction task (WorkingDirectory links
        /// to Data). Other task kinds are shown by the host program and are not run here.
        /// </summary>
        public void Execute()
        {
            switch (TaskType)
            {
                case TaskType.Process:
                    var info = new ProcessStartInfo(StartInfo.FileName, StartInfo.Arguments ?? string.Empty)
                    {
                        WorkingDirectory = StartInfo.WorkingDirectory ?? string.Empty,
                        CreateNoWindow = StartInfo.CreateNoWindow,
                        UseShellExecute = false,
                    };
                    using (var process = Process.Start(info))
                    {
                        if (StartInfo.WaitForTermination)
                            process?.WaitForExit();
                    }
                    break;
                case TaskType.Junction:
                    if (!Directory.Exists(StartInfo.WorkingDirectory))
                        Directory.CreateSymbolicLink(StartInfo.WorkingDirectory, Data);
                    break;
                default:
                    throw new NotSupportedException($"Task type {TaskType} is not run by this process.");
            }
        }
    }
}
