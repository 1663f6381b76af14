namespace Gizmo.DAL.Entities
{
    public partial class AssetTransaction : EntityBase
    {
        public int AssetId { get; set; }
        /// <summary>
        /// The type name is kept as text beside the nullable AssetTypeId.
        /// </summary>
        public int? AssetTypeId { get; set; }
        public string AssetTypeName { get; set; }
        /// <summary>
        /// Not nullable, while CheckedInById is. On a new object it holds DateTime's default value.
        /// </summary>
        public DateTime CheckInTime { get; set; }
        public int? CheckedInById { get; set; }
        public int CreatedById { get; set; }
        public DateTime? CreatedTime { get; set; }
        public bool IsActive { get; set; }
        public int RegisterId { get; set; }
        public int ShiftId { get; set; }
        public virtual User User { get; set; }
        public int UserId { get; set; }
    }
}
