namespace Gizmo.DAL.Entities
{
    public partial class UserSessionSummary : EntityBase
    {
        /// <summary>
        /// UsageTotal is nullable, so a summary can exist without a total.
        /// </summary>
        public decimal? UsageTotal { get; set; }
    }
}
