namespace Gizmo.DAL.Entities
{
    public partial class PaymentMethod : EntityBase, IDeletable
    {
        /// <summary>
        /// Stored as text, not a number.
        /// </summary>
        public string CashBack { get; set; }
        /// <summary>
        /// A non-null int, so a method always carries a deposit id value.
        /// </summary>
        public int DepositId { get; set; }
        public string Description { get; set; }
        public int DisplayOrder { get; set; }
        /// <summary>
        /// IsClient and IsManager are separate flags, so a method can be offered to either, both or
        /// neither.
        /// </summary>
        public bool IsClient { get; set; }
        /// <summary>
        /// Deletion and enabling are separate flags.
        /// </summary>
        public bool IsDeleted { get; set; }
        public bool IsEnabled { get; set; }
        public bool IsManager { get; set; }
        public string Name { get; set; }
        public global::SharedLib.PaymentMethodOptionType Options { get; set; }
        /// <summary>
        /// Not mapped to a column. It reads and writes Id, so assigning it changes the entity key.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.NotMapped]
        public int PaymentMethodId { get => Id; set => Id = value; }
        /// <summary>
        /// Null for methods with no payment provider. PaymentIntent.Provider, by contrast, is never
        /// null.
        /// </summary>
        public Guid? PaymentProvider { get; set; }
        /// <summary>
        /// Starts as an empty set on construction.
        /// </summary>
        public virtual ICollection<Payment> Payments { get; set; } = new HashSet<Payment>();
    }
}
