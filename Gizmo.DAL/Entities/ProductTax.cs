namespace Gizmo.DAL.Entities
{
    public partial class ProductTax : EntityBase
    {
        public bool IsEnabled { get; set; }
        public int ProductId { get; set; }
        public virtual Tax Tax { get; set; }
        public int TaxId { get; set; }
        /// <summary>
        /// UseOrder sets the sequence among a product's taxes. Nothing here keeps it unique.
        /// </summary>
        public int UseOrder { get; set; }
    }
}
