using System.Collections.Generic;
using ServerService.Reporting;

namespace ServerService.Reporting.Reports.Users
{
    /// <summary>
    /// Products fills the product choice; Pdf and Partial stay null unless supplied.
    /// </summary>
    public class ProductReportFilterViewModel : ProductReportFilterDTO
    {
        public string BusinessStartWeekDay { get; set; }
        public List<ListItemDTO> Products { get; set; }
        public bool? Pdf { get; set; }
        public bool? Partial { get; set; }
    }
}
