/*
 * Two report queries on the service. The user session details report passes its filter to a
 * database report call and maps each returned row to a DTO. The shifts log report loads shift
 * records through GetShiftsLogReportRecordsQuery and adds the currency and generation time. It
 * then totals the credit notes used and issued across all shifts, both overall and for two fixed
 * payment type ids.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System;
using Microsoft.Extensions.Hosting;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Microsoft.Extensions.Configuration;
using System.Windows;
using System.Net;
using System.Data;
using System.ComponentModel.Composition.Hosting;
using System.ServiceProcess;
using System.Net.Http;
using System.Net.Http.Json;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Newtonsoft.Json.Linq;
using Gizmo.Server.Services.Repositories;
using Gizmo.DAL;
using Gizmo.Server.Services;
using System.Threading.Channels;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using static System.Net.WebRequestMethods;
using static ServerService.Service;
using System.Text.Json;
using System.Net.WebSockets;
using Microsoft.AspNetCore.SignalR.Client;
using System.Linq.Expressions;
using System.Diagnostics.CodeAnalysis;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.Mvc.Routing;
using Microsoft.Extensions.Localization;
using System.Security.Claims;

namespace ServerService;

public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService,
    IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider,IReportsService,
    IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete,IEventSource,IClientEventMessageProcessorService,
    IDatabaseLogService, IDatabaseTransactionsService
{
    /// <summary>
    /// The method contains no await, so it runs synchronously and returns an already completed
    /// task.
    /// </summary>
    private async Task<List<Reporting.UserSessionDetailsDTO>> _GetUserSessionDetailsReport(Reporting.UserSessionDetailsFilterDTO filter)
    {
        // The context is disposed at the end of this block, so the rows must be read before it
        // closes.
        using (var dbContext = CreateGizmoContext())
        {
            // A null UserIds is passed on as null rather than joined. StatusIds is joined without
            // a null check, so it must be non-null. Each status becomes its integer value, so
            // statuses with values 1 and 3 give "1,3", and an empty list gives an empty string.
            var data = dbContext.Reporting_GetUserSessionsDetailsReport(
                filter.FromDate, filter.ToDate,
                filter.UserIds != null ? String.Join(',', filter.UserIds) : null,
                String.Join(',', filter.StatusIds.Select(statusId => System.Convert.ToInt32(statusId))), filter.PageNumber, filter.PageSize);

            // The first ToList runs the query while the context is still open. Each record is then
            // mapped in memory.
            return data.ToList().Select(record => Gizmo.Server.Common.Mappers.Reporting.MapToUserSesionDetails(record))
                .ToList();
        }
    }

    public async Task<Reporting.Reports.Shifts.ShiftsLogReportDTO> GetShiftsLogReportData(Reporting.Reports.Shifts.ShiftsLogReportFilterDTO filters)
    {
        // The awaited ToListAsync below loads every matching shift before this context is
        // disposed. All later statistics are computed in memory over that list.
        using (var cnt = _CreateContextInternal())
        {
            var allShifts = await this.GetShiftsLogReportRecordsQuery(cnt, filters).ToListAsync();

            // GeneratedAt uses the local machine clock, not UTC.
            var result = new Reporting.Reports.Shifts.ShiftsLogReportDTO()
            {
                Currency = _Configuration.Currency,
                GeneratedAt = DateTime.Now,
                LogData = allShifts,
            };

            // Each statistic sums over shifts and then over each shift's summary rows. The summary
            // collections must be non-null. For example, used amounts of 5 and 3 in one shift and
            // 2 in another give a CreditNotesUsedAmount of 10. The per-type figures keep only rows
            // whose PaymentTypeId equals the fixed id. Rows of any other payment type count only
            // in the overall totals, so the per-type figures need not add up to them.
            result.GeneralStats = new Reporting.Reports.Shifts.ShitsGeneralStats
            {
                CreditNotesUsedAmount = result.LogData.Sum(x => x.CreditNotesUsedSummary.Sum(y => y.Amount)),
                NoOfCreditNotesUsed = result.LogData.Sum(x => x.CreditNotesUsedSummary.Sum(y => y.Qty)),
                NoOfCreditNotesUsedByUsagePrepaids = result.LogData.Sum(x => x.CreditNotesUsedSummary.Where(y => y.PaymentTypeId == Guid.Parse("88a21a75-b2ab-4c29-8d5f-1e4434d6e8b9")).Sum(y => y.Qty)),
                CreditNotesUsedByUsagePrepaidsAmount = result.LogData.Sum(x => x.CreditNotesUsedSummary.Where(y => y.PaymentTypeId == Guid.Parse("88a21a75-b2ab-4c29-8d5f-1e4434d6e8b9")).Sum(y => y.Amount)),
                NoOfCreditNotesUsedByTimedPasses = result.LogData.Sum(x => x.CreditNotesUsedSummary.Where(y => y.PaymentTypeId == Guid.Parse("185f93ce-d415-4985-8230-caf8fa9025fd")).Sum(y => y.Qty)),
                CreditNotesUsedByTimedPassesAmount = result.LogData.Sum(x => x.CreditNotesUsedSummary.Where(y => y.PaymentTypeId == Guid.Parse("185f93ce-d415-4985-8230-caf8fa9025fd")).Sum(y => y.Amount)),
                CreditNotesIssuedAmount = result.LogData.Sum(x => x.CreditNotesIssuedSummary.Sum(y => y.Amount)),
                NoOfCreditNotesIssued = result.LogData.Sum(x => x.CreditNotesIssuedSummary.Sum(y => y.Qty)),
                NoOfCreditNotesIssuedByUsagePrepaids = result.LogData.Sum(x => x.CreditNotesIssuedSummary.Where(y => y.PaymentTypeId == Guid.Parse("88a21a75-b2ab-4c29-8d5f-1e4434d6e8b9")).Sum(y => y.Qty)),
                CreditNotesIssuedByUsagePrepaidsAmount = result.LogData.Sum(x => x.CreditNotesIssuedSummary.Where(y => y.PaymentTypeId == Guid.Parse("88a21a75-b2ab-4c29-8d5f-1e4434d6e8b9")).Sum(y => y.Amount)),
                NoOfCreditNotesIssuedByTimedPasses = result.LogData.Sum(x => x.CreditNotesIssuedSummary.Where(y => y.PaymentTypeId == Guid.Parse("185f93ce-d415-4985-8230-caf8fa9025fd")).Sum(y => y.Qty)),
                CreditNotesIssuedByTimedPassesAmount = result.LogData.Sum(x => x.CreditNotesIssuedSummary.Where(y => y.PaymentTypeId == Guid.Parse("185f93ce-d415-4985-8230-caf8fa9025fd")).Sum(y => y.Amount)),
            };
            // Callers receive both the raw shift records and the totals built from them.
            return result;
        }
    }
}
