using System;
using System.Collections.Generic;

namespace ServerService.Reporting.Reports.Users
{
    /// <summary>
    /// Rows has no initialiser and stays null until assigned.
    /// </summary>
    public class OrdersStatisticsReportDTO
    {
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
        public List<OrdersStatisticsRowDTO> Rows { get; set; }
    }
}
