namespace Gizmo.DAL.Entities
{
    public partial class Log : EntityBase
    {
        public global::SharedLib.LogCategories Category { get; set; }
        /// <summary>
        /// Optional one-to-one. LogException points back through its required LogId.
        /// </summary>
        public virtual LogException Exception { get; set; }
        /// <summary>
        /// Null when the entry did not come from a numbered host.
        /// </summary>
        public int? HostNumber { get; set; }
        public string Hostname { get; set; }
        public string Message { get; set; }
        public global::SharedLib.EventTypes MessageType { get; set; }
        public global::SharedLib.ModuleEnum ModuleType { get; set; }
        public string ModuleVersion { get; set; }
        public DateTime Time { get; set; }
    }
}
