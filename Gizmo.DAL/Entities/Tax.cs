namespace Gizmo.DAL.Entities
{
    public partial class Tax : EntityBase
    {
        public bool IsEnabled { get; set; }
        public string Name { get; set; }
        public int ProductId { get; set; }
        /// <summary>
        /// TaxId has no column of its own; writing it changes Id.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public int TaxId { get => Id; set => Id = value; }
        public int UseOrder { get; set; }
        public decimal Value { get; set; }
    }
}
