namespace Gizmo.DAL.Entities
{
    public partial class Invoice : CreatedByOperatorBase
    {
        /// <summary>
        /// CreatedTime is nullable, while Date and InvoiceDate are not.
        /// </summary>
        public DateTime? CreatedTime { get; set; }
        public DateTime Date { get; set; }
        public string Discounts { get; set; }
        public string Hash { get; set; }
        public DateTime InvoiceDate { get; set; }
        /// <summary>
        /// This is an ISet, unlike the other collections, so adding an equal line twice keeps only
        /// one.
        /// </summary>
        public virtual ISet<InvoiceLine> InvoiceLines { get; set; } = new HashSet<InvoiceLine>();
        public virtual ICollection<InvoiceFiscalReceipt> FiscalReceipts { get; set; } = new HashSet<InvoiceFiscalReceipt>();
        public virtual ICollection<InvoicePayment> InvoicePayments { get; set; } = new HashSet<InvoicePayment>();
        public bool IsActive { get; set; }
        public bool IsClosed { get; set; }
        /// <summary>
        /// IsVoided is stored beside the Voids collection, so writers keep the two in step.
        /// </summary>
        public bool IsVoided { get; set; }
        public int ModifiedById { get; set; }
        public DateTime ModifiedTime { get; set; }
        /// <summary>
        /// Outstanding is a decimal amount, while the points fields are ints.
        /// </summary>
        public decimal Outstanding { get; set; }
        public int OutstandngPoints { get; set; }
        public int PointsTotal { get; set; }
        public decimal PaymentTotal { get; set; }
        public decimal PreTaxTotal { get; set; }
        public virtual ProductOrder ProductOrder { get; set; }
        /// <summary>
        /// Required, so every invoice names a product order.
        /// </summary>
        public int ProductOrderId { get; set; }
        public virtual Register Register { get; set; }
        public int? RegisterId { get; set; }
        public string ReturnFiscalReceiptStatus { get; set; }
        public string SaleFiscalReceiptStatus { get; set; }
        public virtual Shift Shift { get; set; }
        public int? ShiftId { get; set; }
        public global::SharedLib.InvoiceStatus Status { get; set; }
        /// <summary>
        /// A constant, not a stored field. It equals InvoiceStatus.Paid, so comparing Status with
        /// it tests for Paid.
        /// </summary>
        public const global::SharedLib.InvoiceStatus Status_Active = global::SharedLib.InvoiceStatus.Paid;
        public decimal SubTotal { get; set; }
        /// <summary>
        /// Tax and TaxTotal are both stored, so writers keep them in step.
        /// </summary>
        public decimal Tax { get; set; }
        public decimal TaxTotal { get; set; }
        public decimal Total { get; set; }
        public decimal TotalAmount { get; set; }
        public virtual User User { get; set; }
        public decimal UserDiscount { get; set; }
        public int UserId { get; set; }
        public string UserNote { get; set; }
        public decimal UserTotalPrice { get; set; }
        public virtual ICollection<VoidInvoice> Voids { get; set; } = new HashSet<VoidInvoice>();
    }
}
