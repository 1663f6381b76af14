using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Configuration;

namespace ServerService.Reporting.Reports.Financial
{
    public enum FinancialReportTypes
    {
        /// <summary>
        /// Values are implicit, 0 to 4 in order; Detailed is the default.
        /// </summary>
        Detailed,
        Everyone,
        Finalized,
        PerTaxRate,
        PerUserGroup,
    }
}
