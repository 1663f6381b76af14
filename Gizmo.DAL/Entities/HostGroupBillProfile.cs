namespace Gizmo.DAL.Entities
{
    public partial class HostGroupBillProfile : EntityBase
    {
        public int BillProfileId { get; set; }
        /// <summary>
        /// Nullable, while UserGroupId is required.
        /// </summary>
        public int? HostGroupId { get; set; }
        public bool IsEnabled { get; set; }
        public int UserGroupId { get; set; }
    }
}
