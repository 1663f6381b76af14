namespace Gizmo.DAL.Entities
{
    public partial class AutoInvoice : EntityBase
    {
        /// <summary>
        /// Nullable, so a row may carry no At value whatever Enable says.
        /// </summary>
        public int? At { get; set; }
        public bool Enable { get; set; }
    }
}
