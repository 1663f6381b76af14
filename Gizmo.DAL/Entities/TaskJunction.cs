namespace Gizmo.DAL.Entities
{
    public partial class TaskJunction : TaskBase
    {
        /// <summary>
        /// Options is a SharedLib flag type of its own, separate from the process options.
        /// </summary>
        public string DestinationDirectory { get; set; }
        public global::SharedLib.TaskJunctionOptionType Options { get; set; }
        public string SourceDirectory { get; set; }
    }
}
