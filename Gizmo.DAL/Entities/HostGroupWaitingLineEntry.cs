namespace Gizmo.DAL.Entities
{
    public partial class HostGroupWaitingLineEntry : EntityBase
    {
        public int HostGroupId { get; set; }
        public bool IsManualPosition { get; set; }
        public bool IsReadyTimedOut { get; set; }
        /// <summary>
        /// Position is a plain int, and IsManualPosition is stored beside it.
        /// </summary>
        public int Position { get; set; }
        /// <summary>
        /// ReadyTime and TimeInLine are doubles, with no unit stated here.
        /// </summary>
        public double ReadyTime { get; set; }
        public global::SharedLib.WaitingLineState State { get; set; }
        public double TimeInLine { get; set; }
        public virtual User User { get; set; }
        public int UserId { get; set; }
    }
}
