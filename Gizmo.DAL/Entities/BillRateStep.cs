namespace Gizmo.DAL.Entities
{
    public partial class BillRateStep : EntityBase
    {
        public global::SharedLib.BillRateStepAction Action { get; set; }
        public int BillRateId { get; set; }
        public DateTime? ChangeAt { get; set; }
        public decimal Charge { get; set; }
        public int Minute { get; set; }
        /// <summary>
        /// Rate is an int here, while Charge is a decimal.
        /// </summary>
        public int Rate { get; set; }
        public int TargetMinute { get; set; }
    }
}
