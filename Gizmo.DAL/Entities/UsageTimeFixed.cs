namespace Gizmo.DAL.Entities
{
    public partial class UsageTimeFixed : UsageUserSession
    {
        /// <summary>
        /// This links the base InvoiceLine type, unlike UsageTime.
        /// </summary>
        public virtual InvoiceLine InvoiceLine { get; set; }
    }
}
