namespace Gizmo.DAL.Entities
{
    public partial class UsageTime : UsageUserSession
    {
        public virtual InvoiceLine InvoiceLine { get; set; }
    }
}
