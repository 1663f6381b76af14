namespace Gizmo.DAL.Entities
{
    public partial class UserGuest : UserMember
    {
        public bool IsJoined { get; set; }
        public bool IsReserved { get; set; }
        public DateTime LastLogon { get; set; }
        public virtual Host ReservedHost { get; set; }
        /// <summary>
        /// ReservedHostId and ReservedSlot are nullable, so a guest can have no reservation.
        /// </summary>
        public int? ReservedHostId { get; set; }
        public int? ReservedSlot { get; set; }
    }
}
