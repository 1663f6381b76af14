using System.Collections.Generic;

namespace ServerService.Reporting.Reports.Users
{
    public class UserExportFilterDTO
    {
        /// <summary>
        /// SelectedFields and Filters are null unless sent; each filter is an ExportFilterValueDTO.
        /// </summary>
        public List<int> SelectedFields { get; set; }
        public List<ExportFilterValueDTO> Filters { get; set; }
    }
}
