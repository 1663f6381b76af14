namespace Gizmo.DAL.Entities
{
    public partial class UsageUserSession : Usage
    {
        /// <summary>
        /// Outstanding is shared by UsageRate, UsageTime and UsageTimeFixed.
        /// </summary>
        public decimal Outstanding { get; set; }
    }
}
