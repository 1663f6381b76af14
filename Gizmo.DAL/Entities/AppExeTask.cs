namespace Gizmo.DAL.Entities
{
    public partial class AppExeTask : EntityBase
    {
        /// <summary>
        /// This uses ExecutableTaskActivationType, unlike ClientTask, which uses ActivationType.
        /// </summary>
        public global::SharedLib.ExecutableTaskActivationType Activation { get; set; }
        public int AppExeId { get; set; }
        public bool IsEnabled { get; set; }
        public virtual TaskBase TaskBase { get; set; }
        public int TaskBaseId { get; set; }
        public int UseOrder { get; set; }
    }
}
