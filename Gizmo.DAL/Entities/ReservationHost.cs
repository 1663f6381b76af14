namespace Gizmo.DAL.Entities
{
    public partial class ReservationHost : EntityBase
    {
        public int HostId { get; set; }
        /// <summary>
        /// Required here, so every reservation host row names a preferred user id.
        /// </summary>
        public int PreferedUserId { get; set; }
        public int ReservationId { get; set; }
    }
}
