using System;

namespace ServerService.Reporting.Reports.Financial
{
    public class OrdersReportFilterDTO
    {
        public string UserFingerprint { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public ListItemDTO Buyer { get; set; }
        /// <summary>
        /// OperatorId and UserId bind from route or query and are nullable.
        /// </summary>
        [FromRouteOrQuery] public int? OperatorId { get; set; }
        [FromRouteOrQuery] public int? UserId { get; set; }
    }
}
