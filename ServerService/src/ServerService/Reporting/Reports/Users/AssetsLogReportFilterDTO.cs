using System;

namespace ServerService.Reporting.Reports.Users
{
    public class AssetsLogReportFilterDTO
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        /// <summary>
        /// OperatorId is nullable but, unlike these two, not marked for route or query.
        /// </summary>
        [FromRouteOrQuery] public int? AssetTypeId { get; set; }
        [FromRouteOrQuery] public int? AssetId { get; set; }
        public int? OperatorId { get; set; }
    }
}
