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
    /// Report interface members implemented explicitly by Service.InvoiceReport.cs and Service.ExportAndTransactionsLog.cs (code of another schema);
    /// leave this file out together with those two.
    /// </summary>
    public partial interface IReportsService
    {
        Task<InvoiceReportDTO> GetInvoiceReport(long iD);
        Task<InvoicesLogReportDTO> GetInvoicesLogReport(InvoicesLogReportFilterDTO filters);
        Task<TopUsersReportDTO> TopUsers(TopUsersReportFilterDTO filters, CancellationToken ct);
        Task<ExportDTO> Export(ExportFilterDTO filters, List<ExportFilterValueDTO> filterValues, CancellationToken ct);
        Task<TransactionsLogReportDTO> TransactionsLog(TransactionsLogReportFilterDTO filters, CancellationToken ct);
        Task<ExportDTO> ReceiptReport(ReceiptReportFilterDTO? filters, string? language, OperatingSystem? os, CancellationToken ct);
    }
}
