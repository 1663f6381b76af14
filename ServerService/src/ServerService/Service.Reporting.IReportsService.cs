using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Financial;
using ServerService.Reporting.Reports.Users;

namespace ServerService
{
    /// <summary>
    /// The reports the service answers through its report interface.
    /// </summary>
    public partial interface IReportsService
    {
        Task<ExportDTO> GetUserExportData(UserExportFilterDTO filters);
    }
}
