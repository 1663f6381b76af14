namespace Gizmo.DAL.Entities
{
    public partial class BillRate : EntityBase
    {
        /// <summary>
        /// Nullable, so a rate may stand without a profile. A profile lists its rates in BillRates.
        /// </summary>
        public int? BillProfileId { get; set; }
        public virtual ICollection<BillRateStep> BillRateSteps { get; set; } = new HashSet<BillRateStep>();
        public int ChargeAfter { get; set; }
        public int ChargeEvery { get; set; }
        public virtual ICollection<BillRatePeriodDay> Days { get; set; } = new HashSet<BillRatePeriodDay>();
        /// <summary>
        /// IsDefault is a flag stored per rate.
        /// </summary>
        public bool IsDefault { get; set; }
        public decimal MinimumFee { get; set; }
        public global::SharedLib.BillRateOptionType Options { get; set; }
        public decimal Rate { get; set; }
        public decimal StartFee { get; set; }
    }
}
