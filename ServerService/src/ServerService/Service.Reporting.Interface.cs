using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Applications;
using ServerService.Reporting.Reports.Financial;
using ServerService.Reporting.Reports.Overview;
using ServerService.Reporting.Reports.Shifts;
using ServerService.Reporting.Reports.Users;

namespace ServerService
{
    /// <summary>
    /// The reports and the report form lists, as the report pages, the report API and the report
    /// mailer call them.
    /// </summary>
    public partial interface IGizmoService
    {
        /// <summary>
        /// These list methods take no period or report filter, and each call returns the whole
        /// list.
        /// </summary>
        Task<List<ListItemDTO>> GetActiveMembersAsync();
        Task<List<ListItemDTO>> GetApplicationsAsync(bool onlyWithLicenses);
        Task<List<AssetDTO>> GetAssetsAsync();
        Task<List<ListItemDTO>> GetAssetTypesAsync();
        Task<List<ListItemDTO>> GetHostGroupsAsync();
        Task<List<ListItemDTO>> GetHostsAsync();
        Task<List<ListItemDTO>> GetLicensesAsync();
        Task<List<ListItemDTO>> GetOperatorsAsync();
        Task<List<ListItemDTO>> GetProductsAsync();
        Task<List<ListItemDTO>> GetRegistersAsync();
        Task<List<AutocompleteListItemDTO>> GetUsersByUsernameAsync(string username);
        List<ExportFieldDTO> GetUserExportAvailableFields();
        string GetBusinessDayStart();
        DayOfWeek GetBusinessStartWeekDay();
        /// <summary>
        /// The week's start day is an argument, so a caller may pass GetBusinessStartWeekDay or any
        /// other day.
        /// </summary>
        DateTime GetFirstBusinessDayOfWeek(DateTime date, DayOfWeek startDay);
        T SettingGet<T>(string key);

        Task<ApplicationReportDTO> GetApplicationReportAsync(ApplicationReportFilterDTO filters);
        Task<ApplicationsReportDTO> GetApplicationsReportAsync(ApplicationsReportFilterDTO filters);
        Task<AssetsLogReportDTO> GetAssetsLogReportAsync(AssetsLogReportFilterDTO filters);
        Task<FinancialReportDTO> GetFinancialReportAsync(FinancialReportFilterDTO filters);
        Task<HostUsageReportDTO> GetHostUsageReportAsync(HostUsageReportFilterDTO filters);
        Task<InvoiceReportDTO> GetInvoiceReportAsync(InvoiceReportFilterDTO filters);
        Task<InvoicesLogReportDTO> GetInvoicesLogReportAsync(InvoicesLogReportFilterDTO filters);
        Task<LicenseReportDTO> GetLicenseReportAsync(LicenseReportFilterDTO filters);
        Task<LicensesReportDTO> GetLicensesReportAsync(LicensesReportFilterDTO filters);
        /// <summary>
        /// The orders log and the orders statistics share OrdersReportFilterDTO, so a change to
        /// that filter affects both reports.
        /// </summary>
        Task<OrdersLogReportDTO> GetOrdersLogReportAsync(OrdersReportFilterDTO filters);
        Task<OrdersStatisticsReportDTO> GetOrdersStatisticsReportAsync(OrdersReportFilterDTO filters);
        /// <summary>
        /// The overview takes the base ReportFilterDTO rather than a report-specific filter.
        /// </summary>
        Task<OverviewReportDTO> GetOverviewReportAsync(ReportFilterDTO filters);
        Task<ProductReportDTO> GetProductReportAsync(ProductReportFilterDTO filters);
        Task<ProductsLogReportDTO> GetProductsLogReportAsync(ProductsLogReportFilterDTO filters);
        Task<ProductsReportDTO> GetProductsReportAsync(ProductsReportFilterDTO filters);
        Task<SessionsLogReportDTO> GetSessionsLogReportAsync(SessionsLogReportFilterDTO filters);
        Task<ShiftsLogReportDTO> GetShiftsLogReportAsync(ShiftsLogReportFilterDTO filters);
        Task<StockReportDTO> GetStockReportAsync(StockReportFilterDTO filters);
        Task<TopUsersReportDTO> GetTopUsersReportAsync(TopUsersReportFilterDTO filters);
        Task<TransactionsLogReportDTO> GetTransactionsLogReportAsync(TransactionsLogReportFilterDTO filters);
        /// <summary>
        /// This has the same filter and value arguments as IReportsService.Export, but no
        /// CancellationToken.
        /// </summary>
        Task<ExportDTO> GetUserExportAsync(ExportFilterDTO filters, List<ExportFilterValueDTO> filterValues);
        Task<UserReportDTO> GetUserReportAsync(UserReportFilterDTO filters);
        /// <summary>
        /// The Z log takes a date-range totals filter, while the single Z report takes
        /// ZReportFilterDTO.
        /// </summary>
        Task<ZLogReportDTO> GetZLogReportAsync(TotalsByDateRangeReportFilterDTO filters);
        Task<ZReportDTO> GetZReportAsync(ZReportFilterDTO filters);
    }
}
