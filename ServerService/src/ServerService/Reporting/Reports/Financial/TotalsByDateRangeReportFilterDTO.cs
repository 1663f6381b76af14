using System;

namespace ServerService.Reporting.Reports.Financial
{
    public class TotalsByDateRangeReportFilterDTO
    {
        /// <summary>
        /// Plain DateTime values; their Kind is whatever the caller supplied.
        /// </summary>
        public DateTime DateFrom { get; set; }
        public DateTime DateTo { get; set; }
    }
}
