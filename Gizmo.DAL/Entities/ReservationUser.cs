namespace Gizmo.DAL.Entities
{
    public partial class ReservationUser : EntityBase
    {
        public int ReservationId { get; set; }
        /// <summary>
        /// Links a user to a reservation by ids only.
        /// </summary>
        public int UserId { get; set; }
    }
}
