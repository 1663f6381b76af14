namespace Gizmo.DAL.Entities
{
    public partial class SubjectValue : EntityBase
    {
        /// <summary>
        /// OpenedBy and UserOperatorId are separate nullable operator ids, and either may be empty.
        /// </summary>
        public decimal CloseBalance { get; set; }
        public DateTime CloseTime { get; set; }
        public DateTime CreatedTime { get; set; }
        public string Description { get; set; }
        public decimal OpenBalance { get; set; }
        public DateTime OpenTime { get; set; }
        public int? OpenedBy { get; set; }
        public virtual UserOperator OpenedUserOperator { get; set; }
        public string SubjectType { get; set; }
        public int? UserOperatorId { get; set; }
    }
}
