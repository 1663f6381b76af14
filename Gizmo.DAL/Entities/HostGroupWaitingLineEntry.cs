namespace Gizmo.DAL.Entities
{
    public partial class HostGroupWaitingLineEntry : EntityBase
    {
        public int? HostGroupId { get; set; }
        public bool IsManualPosition { get; set; }
        public int Position { get; set; }
        public global::SharedLib.WaitingLineState State { get; set; }
        public int UserId { get; set; }
    }
}
