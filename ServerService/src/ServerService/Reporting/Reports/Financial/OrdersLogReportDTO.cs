using System.Collections.Generic;
using ServerService.Reporting;

namespace ServerService.Reporting.Reports.Financial
{
    public class OrdersLogReportDTO
    {
        /// <summary>
        /// Records and Data are separate lists, both null until assigned.
        /// </summary>
        public List<ListItemDTO> Records { get; set; }
        public List<OrderDTO> Data { get; set; }
    }
}
