namespace Gizmo.DAL.Entities
{
    public partial class AssistanceRequest : EntityBase
    {
        public int AssistanceRequestTypeId { get; set; }
        public DateTime CreatedTime { get; set; }
        public int HostId { get; set; }
        /// <summary>
        /// ModifiedTime is nullable, unlike CreatedTime.
        /// </summary>
        public DateTime? ModifiedTime { get; set; }
        public string Note { get; set; }
        public global::Gizmo.Web.Api.Models.AssistanceRequestStatus Status { get; set; }
        /// <summary>
        /// Nullable, while HostId is required, so a request may carry no user.
        /// </summary>
        public int? UserId { get; set; }
    }
}
