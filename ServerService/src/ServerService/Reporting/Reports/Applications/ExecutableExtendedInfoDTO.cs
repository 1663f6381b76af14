using System.Collections.Generic;

namespace ServerService.Reporting.Reports.Applications
{
    public class ExecutableExtendedInfoDTO
    {
        public int Id { get; set; }
        public int ApplicationId { get; set; }
        public string ApplicationName { get; set; }
        public string ExecutableFullPath { get; set; }
        public string IconPath { get; set; }
        public string ExeName { get; set; }
        public string CommonExeName { get; set; }
        public string CompanyName { get; set; }
        public string FileDescription { get; set; }
        public string LegalCopyright { get; set; }
        /// <summary>
        /// Categories is not initialized, so check it for null before enumerating. ExeName and
        /// CommonExeName are set independently.
        /// </summary>
        public List<string> Categories { get; set; }
    }
}
