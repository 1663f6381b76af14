using System.Collections.Generic;
using ServerService.Reporting;

namespace ServerService.Reporting.Reports.Users
{
    public class ProductsReportFilterViewModel : ProductsReportFilterDTO
    {
        // The report reads the business day start; a page asked without the filter form starts the day at
        // midnight, as GetBusinessDayStart does without its setting.
        public ProductsReportFilterViewModel() => BusinessDayStart = "00:00";

        public string BusinessStartWeekDay { get; set; }
        public List<ListItemDTO> Products { get; set; }
        public bool HideUnused { get; set; }
        public bool? Pdf { get; set; }
        public bool? Partial { get; set; }
    }
}
