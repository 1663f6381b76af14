namespace Gizmo.DAL.Entities
{
    public partial class ClientTask : EntityBase
    {
        public global::SharedLib.ActivationType Activation { get; set; }
        public bool IsEnabled { get; set; }
        public virtual TaskBase TaskBase { get; set; }
        public int TaskBaseId { get; set; }
        /// <summary>
        /// UseOrder is a bool here, unlike the int UseOrder of AppExeTask.
        /// </summary>
        public bool UseOrder { get; set; }
    }
}
