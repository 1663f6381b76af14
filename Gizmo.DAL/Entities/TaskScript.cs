namespace Gizmo.DAL.Entities
{
    public partial class TaskScript : TaskBase
    {
        /// <summary>
        /// ScriptType is a plain int, not an enum.
        /// </summary>
        public string Data { get; set; }
        public global::SharedLib.TaskProcessOptionType ProcessOptions { get; set; }
        public int ScriptType { get; set; }
    }
}
