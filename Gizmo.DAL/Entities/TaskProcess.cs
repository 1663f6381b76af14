namespace Gizmo.DAL.Entities
{
    public partial class TaskProcess : TaskBase
    {
        public string Arguments { get; set; }
        public string FileName { get; set; }
        public string Password { get; set; }
        /// <summary>
        /// ProcessOptions has the same type as TaskScript.ProcessOptions.
        /// </summary>
        public global::SharedLib.TaskProcessOptionType ProcessOptions { get; set; }
        public string Username { get; set; }
        public string WorkingDirectory { get; set; }
    }
}
