using System.Collections.Generic;

namespace ServerService.Reporting.Reports.Applications
{
    public class LicenseUsageInfoDTO
    {
        public LicenseInfoDTO LicenseInfo { get; set; }
        public List<object> Executables { get; set; }
    }
}
