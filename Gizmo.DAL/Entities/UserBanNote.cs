namespace Gizmo.DAL.Entities
{
    public partial class UserBanNote : EntityBase
    {
        /// <summary>
        /// BannedOn is nullable, so a ban note can carry no time.
        /// </summary>
        public DateTime? BannedOn { get; set; }
        public string Notes { get; set; }
        public int UserId { get; set; }
        public int UserOperatorId { get; set; }
    }
}
