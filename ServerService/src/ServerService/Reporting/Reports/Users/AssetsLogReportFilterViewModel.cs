using System.Collections.Generic;
using ServerService.Reporting;

namespace ServerService.Reporting.Reports.Users
{
    public class AssetsLogReportFilterViewModel : AssetsLogReportFilterDTO
    {
        /// <summary>
        /// Week day and day start are plain strings. The lists are null until assigned; unset Pdf
        /// or Partial differs from false.
        /// </summary>
        public string BusinessStartWeekDay { get; set; }
        public string BusinessDayStart { get; set; }
        public List<ListItemDTO> AssetTypes { get; set; }
        public List<AssetDTO> Assets { get; set; }
        public List<ListItemDTO> Operators { get; set; }
        public bool? Pdf { get; set; }
        public bool? Partial { get; set; }
    }
}
