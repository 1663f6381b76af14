namespace Gizmo.DAL.Entities
{
    public partial class AssistanceRequestType : EntityBase, IDeletable
    {
        public int DisplayOrder { get; set; }
        /// <summary>
        /// Through IDeletable, rows are flagged deleted instead of being removed.
        /// </summary>
        public bool IsDeleted { get; set; }
        public string Title { get; set; }
    }
}
