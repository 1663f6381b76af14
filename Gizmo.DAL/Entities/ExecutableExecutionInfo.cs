namespace Gizmo.DAL.Entities
{
    public partial class ExecutableExecutionInfo : EntityBase
    {
        public int ApplicationExecutableId { get; set; }
        /// <summary>
        /// A nullable double, so a row may record no length.
        /// </summary>
        public double? Duration { get; set; }
        public int ProductId { get; set; }
        public DateTime Timestamp { get; set; }
    }
}
