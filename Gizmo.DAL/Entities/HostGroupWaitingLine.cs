namespace Gizmo.DAL.Entities
{
    public partial class HostGroupWaitingLine : EntityBase
    {
        public DateTime CreatedTime { get; set; }
        /// <summary>
        /// EnablePriorities is stored beside the timeout options.
        /// </summary>
        public bool EnablePriorities { get; set; }
        public global::SharedLib.WaitingLineTimeoutOption TimeOutOptions { get; set; }
    }
}
