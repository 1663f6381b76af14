using System.Collections.Generic;

namespace ServerService.Reporting.Reports.Users
{
    public class ExportFilterDTO
    {
        public string Range { get; set; }
        public List<object> Fields { get; set; }
        /// <summary>
        /// Take is an int but Skip is a string, so Skip must be parsed.
        /// </summary>
        public int Take { get; set; }
        public string Skip { get; set; }
        public List<int> SelectedFields { get; set; }
    }
}
