namespace Gizmo.DAL.Entities
{
    public partial class UsageTime : UsageUserSession
    {
        /// <summary>
        /// This is typed as InvoiceLineTime, while UsageTimeFixed links the base InvoiceLine.
        /// </summary>
        public virtual InvoiceLineTime InvoiceLine { get; set; }
    }
}
