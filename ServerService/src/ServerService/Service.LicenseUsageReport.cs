/*
 * Builds a usage report for one license over a date range. It loads the license with its key
 * counts and, for each linked executable, the execution records that overlap the range. It then
 * totals each executable's run time and charts how much time was spent at each level of concurrent
 * use. Only the database query runs inside the context scope; all later aggregation works in
 * memory on the returned DTOs.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.Hosting;
using ServerService.Reporting;
using ServerService.Reporting.Reports;
using ServerService.Reporting.Reports.Applications;
using ReportEngine.Converters;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        private async Task<LicenseReportDTO> GetLicenseUsageReportInternal(LicenseReportFilterDTO filters)
        {
            // The dates are set first so that the early return for an unknown license still
            // carries the requested range.
            LicenseReportDTO result = new LicenseReportDTO() { DateFrom = filters.DateFrom, DateTo = filters.DateTo };

            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                License license = await db.Licenses.Where(a => a.Id == filters.LicenseId).FirstOrDefaultAsync();
                // When no license matches, LicenseUsage stays null and only the dates and defaults
                // are returned.
                if (license == null)
                    return result;

                result.LicenseId = license.Id;
                result.LicenseName = license.Name;

                // An execution is kept if it overlaps [DateFrom, DateTo), meaning it ends at or
                // after DateFrom and starts before DateTo. For example, a 1200 s run starting at
                // 09:50 ends at 10:10 and is kept for a range starting at 10:00. Spans are not
                // clipped to the range.
                result.LicenseUsage = await db.Licenses.Where(license=>license.Id == filters.LicenseId).Select(license =>
                new LicenseUsageInfoDTO()
                    {
                        LicenseInfo = new LicenseInfoDTO()
                        {
                            LicenseId = license.Id,
                            LicenseName = license.Name,
                            NumberOfActiveKeys = license.LicenseKeys.Where(a => a.IsEnabled).Count(),
                            NumberOfDisabledKeys = license.LicenseKeys.Where(a => !a.IsEnabled).Count(),
                            NumberOfExecutables = license.AppExes.Count,
                        },
                        Executables = license.AppExes
                                .OrderBy(a => a.AppExe.App.Title).ThenBy(a => a.AppExe.Caption)
                                .Select(exe => new ExecutableInfoDTO()
                                {
                                    ApplicationId = exe.AppExe.AppId,
                                    ApplicationName = exe.AppExe.App.Title,
                                    ExecutableId = exe.AppExeId,
                                    ExecutableName = exe.AppExe.Caption,
                                    Executions = exe.AppExe.AppStats
                                    .Where(
                                        stat =>
                                            stat.StartTime.AddSeconds((int)stat.Span) >= filters.DateFrom && 
                                            stat.StartTime < filters.DateTo
                                    )
                                    .Select(
                                        stat => new ExecutableExecutionInfoDTO() { 
                                            StartTime = stat.StartTime, 
                                            Span = stat.Span,  
                                            EndTime = stat.StartTime.AddSeconds((int)stat.Span)
                                        }
                                    )
                                    .ToList()
                                })
                                .ToList()
                    }).FirstOrDefaultAsync();
            }

            // Filling Executables

            List<ExecutableExecutionInfoDTO> executions = new List<ExecutableExecutionInfoDTO>();

            foreach (var exe in result.LicenseUsage.Executables)
            {
                // The sum uses the full, unclipped spans of the kept executions.
                exe.TotalSeconds = exe.Executions.Sum(a => a.Span);
                // The seconds are divided by BILL_CYCLE_SECONDS, truncated to long, and formatted
                // by MinutesToHoursString.
                exe.TotalTime = DateConverters.MinutesToHoursString((long)(exe.TotalSeconds / BILL_CYCLE_SECONDS));

                executions.AddRange(exe.Executions);
            }


            // Calculating license execution chart
            var allDates = executions.Select(a => a.StartTime).ToList();
            // Every start and end becomes a boundary. Between neighbouring boundaries, the set of
            // running executions does not change.
            allDates.AddRange(executions.Select(a => a.EndTime).ToList());
            allDates = allDates.Distinct().OrderBy(a => a).ToList();

            List<ExecutableExecutionInfoDTO> executionsList = new List<ExecutableExecutionInfoDTO>();

            // Consecutive boundaries form intervals. For example, runs A (10:00–10:30) and B
            // (10:10–10:20) give boundaries 10:00, 10:10, 10:20 and 10:30. These yield three 600 s
            // intervals with 1, 2 and 1 running. Fewer than two boundaries produce no intervals.
            for (int i = 0; i<allDates.Count -1; i++)
            {
                var from = allDates[i];
                var to = allDates[i + 1];

                // The overlap test is strict, so a run that ends exactly at the interval start, or
                // starts exactly at its end, is not counted.
                executionsList.Add(new ExecutableExecutionInfoDTO() { 
                    StartTime = from,
                    EndTime = to,
                    TotalSeconds = to.Subtract(from).TotalSeconds,
                    TotalExecutions = executions.Where(a=>a.EndTime> from && a.StartTime<to).Count()
                });
            }

            result.LicenseTimeChart = new List<ChartRecordDTO>();
            // There is one bucket per enabled key, named by concurrency level. Each bucket holds
            // TotalSeconds × TotalExecutions summed over intervals with exactly that many runs,
            // divided by BILL_CYCLE_SECONDS. In the example, levels 1 and 2 each get 1200 before
            // division. Intervals with zero runs, or with more runs than active keys, fall in no
            // bucket.
            for (int i = 0; i < result.LicenseUsage.LicenseInfo.NumberOfActiveKeys; i++)
            {
                result.LicenseTimeChart.Add(new ChartRecordDTO() { 
                    Name = (i + 1).ToString(), Value = (decimal)(executionsList.Where(a => a.TotalExecutions == i + 1).Sum(a=> a.TotalSeconds * a.TotalExecutions) / BILL_CYCLE_SECONDS) 
                });
            }
                        
            return result;
        }
    }

}
