using System;

namespace ServerService.Reporting
{
    /// <summary>
    /// UserOperatorID and RegisterID are distinct from the nullable OperatorId and RegisterId that
    /// bind from the route.
    /// </summary>
    public class InvoicesLogReportFilterDTO
    {
        public int UserOperatorID { get; set; }
        public int RegisterID { get; set; }
        [FromRouteOrQuery] public int? OperatorId { get; set; }
        [FromRouteOrQuery] public int? RegisterId { get; set; }
        public DateTime DateTimeFrom { get; set; }
        public DateTime DateTimeTo { get; set; }
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
    }
}
