namespace Gizmo.DAL.Entities
{
    public partial class Reservation : EntityBase
    {
        public string ContactEmail { get; set; }
        public string ContactPhone { get; set; }
        public DateTime? CreatedTime { get; set; }
        /// <summary>
        /// Date and Duration may be null. The unit of Duration is not stated here.
        /// </summary>
        public DateTime? Date { get; set; }
        public int? Duration { get; set; }
        public virtual ISet<ReservationHost> Hosts { get; set; } = new HashSet<ReservationHost>();
        public string Note { get; set; }
        /// <summary>
        /// Held as a string, so leading zeros survive.
        /// </summary>
        public string Pin { get; set; }
        public global::SharedLib.ReservationStatus Status { get; set; }
        /// <summary>
        /// The owning user may be null, separate from the Users set.
        /// </summary>
        public int? UserId { get; set; }
        /// <summary>
        /// ISet, so a user equal to one already present is not added again.
        /// </summary>
        public virtual ISet<ReservationUser> Users { get; set; } = new HashSet<ReservationUser>();
    }
}
