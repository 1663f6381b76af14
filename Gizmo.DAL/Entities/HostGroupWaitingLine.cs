namespace Gizmo.DAL.Entities
{
    public partial class HostGroupWaitingLine : EntityBase
    {
        public bool EnablePriorities { get; set; }
        public global::SharedLib.WaitingLineTimeoutOption TimeOutOptions { get; set; }
    }
}
