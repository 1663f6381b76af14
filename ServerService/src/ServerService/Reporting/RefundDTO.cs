using System;

namespace ServerService.Reporting
{
    public class RefundDTO
    {
        /// <summary>
        /// CreatedTime, OperatorId and RegisterId are nullable; RefundMethodId cannot be null and
        /// defaults to 0.
        /// </summary>
        public DateTime? CreatedTime { get; set; }
        public int? OperatorId { get; set; }
        public string OperatorName { get; set; }
        public int? RegisterId { get; set; }
        public string RegisterName { get; set; }
        public decimal RefundedAmount { get; set; }
        public int RefundMethodId { get; set; }
        public string RefundMethodName { get; set; }
    }
}
