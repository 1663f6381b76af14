namespace Gizmo.DAL.Entities
{
    public partial class UsageRate : UsageUserSession
    {
        /// <summary>
        /// Rate and Total are decimals, while the inherited Seconds is a double.
        /// </summary>
        public DateTime BillProfileStamp { get; set; }
        public virtual BillRate BillRate { get; set; }
        public int BillRateId { get; set; }
        public decimal Rate { get; set; }
        public decimal Total { get; set; }
    }
}
