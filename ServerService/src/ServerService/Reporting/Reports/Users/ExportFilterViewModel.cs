using System.Collections.Generic;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Hosts;

namespace ServerService.Reporting.Reports.Users
{
    /// <summary>
    /// Pdf and Partial are nullable, so when left unset they stay null rather than false.
    /// </summary>
    public class ExportFilterViewModel : ExportFilterDTO
    {
        public string Title { get; set; }
        public List<ExportFieldDTO> AvailableFields { get; set; }
        public string FilterValues { get; set; }
        public ExportTypes ExportType { get; set; }
        public bool? Pdf { get; set; }
        public bool? Partial { get; set; }
    }
}
