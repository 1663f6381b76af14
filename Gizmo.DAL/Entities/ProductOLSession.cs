namespace Gizmo.DAL.Entities
{
    public partial class ProductOLSession : ProductOL
    {
        /// <summary>
        /// Session order lines derive from ProductOL directly and carry no bundle, parent or
        /// billing flags.
        /// </summary>
        public int UsageSessionId { get; set; }
    }
}
