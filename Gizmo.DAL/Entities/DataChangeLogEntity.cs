namespace Gizmo.DAL.Entities
{
    public partial class DataChangeLogEntity : EntityBase
    {
        public DateTime CreatedTime { get; set; }
        /// <summary>
        /// EntityType and EntityId name the changed row without a foreign key.
        /// </summary>
        public int EntityId { get; set; }
        public string EntityType { get; set; }
        public int EventSource { get; set; }
        public string Message { get; set; }
        public int? UserId { get; set; }
    }
}
