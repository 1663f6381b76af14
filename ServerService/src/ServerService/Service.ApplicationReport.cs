/*
 * Builds the usage report for one application over a date range, optionally for one user. A
 * database context resolves the user, the application with its executables, the user and host
 * group names and the week-start setting. The execution records from GetApplicationsExecutions
 * then give the application totals and per-executable totals, with guests and members aggregated
 * apart and then merged. The method then splits the range into chart periods and clips each
 * execution to each period. It fills hour series per user group (plus guests and a total) and per
 * host group (plus an ungrouped series).
 */
using System.Collections.Generic;
using ServerService.Reporting.Reports.Applications;
using System;
using System.Linq;
using ReportEngine.Converters;
using System.Dynamic;

using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Microsoft.EntityFrameworkCore;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Users;
using System.Threading.Tasks;

namespace ServerService
{
    public partial class Service
    {
        /// <summary>
        /// Get application report
        /// </summary>
        /// <param name="filters">The application filters</param>
        /// <returns>The application report</returns>
        public async Task<ApplicationReportDTO> GetApplicationReportAsync(ApplicationReportFilterDTO filters)
        {
            var report = new ApplicationReportDTO();

            report.DateFrom = filters.DateFrom;
            report.DateTo = filters.DateTo;

            // Localized labels are read up front because they name the guests, total and ungrouped
            // chart series built later.
            var GuestsLiteral = ResourceManager.GetString("REPORTS_GUESTS");
            var TotalLiteral = ResourceManager.GetString("REPORTS_TOTAL");
            var UngroupedLiteral = ResourceManager.GetString("REPORTS_HOST_UNGROUPED");

            // Monday is the fallback week start, used unless the BUSINESS_START_WEEK_DAY setting
            // below holds a non-empty value.
            var startDay = System.DayOfWeek.Monday;

            List<ListItemDTO> userGroups;
            List<ListItemDTO> hostGroups;
            List<ExecutableExecutionSummaryDTO> applicationExecutables;

            // Everything needed from the database is copied into plain lists inside this block, so
            // the rest of the method works without the context.
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                // A user filter naming a user that does not exist throws rather than producing an
                // unfiltered report.
                if (filters.UserId != null)
                {
                    var user = cx.UsersMember.Where(a => a.Id == filters.UserId.Value).FirstOrDefault();

                    if (user != null)
                    {
                        report.UserId = filters.UserId;
                        report.UserName = user.Username;
                    }
                    else
                    {
                        throw new EntityNotFoundException(filters.UserId.Value, typeof(UserMember));
                    }
                }

                var selectedApplication = cx.Applications
                    .Include(a => a.AppExes)
                    .Where(a => a.Id == filters.ApplicationId).FirstOrDefault();

                // An unknown application returns a report holding only the dates and any user
                // fields, with Application and Executables left unset.
                if (selectedApplication == null)
                {
                    return report;
                }

                report.ApplicationId = selectedApplication.Id;
                report.ApplicationName = selectedApplication.Title;

                userGroups = await cx.UserGroups.Select(a => new ListItemDTO()
                {
                    Id = a.Id,
                    Name = a.Name,
                }).ToListAsync();

                hostGroups = await cx.HostGroups.Select(a => new ListItemDTO() { Id = a.Id, Name = a.Name }).ToListAsync();

                var businessWeekStartSetting = await cx.Settings.Where(a => a.Name == "BUSINESS_START_WEEK_DAY").FirstOrDefaultAsync();
                if (businessWeekStartSetting != null && !string.IsNullOrEmpty(businessWeekStartSetting.Value))
                {
                    startDay = ReportEngine.Converters.DateConverters.DayToWeekDay(businessWeekStartSetting.Value);
                }

                // Every executable of the application gets a zero-time placeholder entry, so
                // executables with no runs in range can still be listed.
                applicationExecutables = selectedApplication.AppExes.Select(a => new ExecutableExecutionSummaryDTO()
                {
                    ExecutableId = a.Id,
                    ExecutableName = a.Caption,
                    TotalTime = DateConverters.MinutesToHoursString(0),
                    AverageDailyExecutionTime = DateConverters.MinutesToHoursString(0),
                }).ToList();
            }

            var applications = await GetApplicationsExecutions(filters, filters.ApplicationId, filters.UserId);
            // With no executions, the report gets a zero-valued application summary and only the
            // placeholder executables, and no charts.
            if (applications.Count == 0)
            {
                report.Application = new ApplicationInfoDTO();
                report.Application.ApplicationId = report.ApplicationId;
                report.Application.ApplicationName = report.ApplicationName;
                report.Application.TotalTime = DateConverters.MinutesToHoursString(0);
                report.Application.AverageDailyExecutionTime = DateConverters.MinutesToHoursString(0);
                report.Executables = applicationExecutables;
                return report;
            }

            var applicationInfo = GroupExecutionsByApplication(applications);

            // The first entry of the grouping result becomes the report's application summary.
            report.Application = applicationInfo[0];

            // Member executions are grouped by executable. An execution without a session maps to
            // session id 0, so all such executions count together as one session.
            var executablesTotals = applications.Where(app => !app.IsGuest)
                .GroupBy(g => new
                {
                    g.ExecutableId,
                    g.ExecutableName,
                }).Select(n => new ExecutableExecutionInfoDTO()
                {
                    ExecutableId = n.Key.ExecutableId,
                    ExecutableName = n.Key.ExecutableName,

                    UniqueUsers = n.Select(item => item.UserId).Distinct().Count(),

                    UniqueSessions = n.Select(item => item.UserSession == null ? 0 : item.UserSession.Id).Distinct().Count(),

                    TotalExecutions = n.Count(),

                    TotalSeconds = n.Sum(item => item.Span),

                })
                .ToList();
            // For guest executions, UniqueUsers is counted from distinct session ids rather than
            // user ids. So two guest runs in sessions 5 and 7 give two unique users.
            var guestExecutablesTotals = applications.Where(app => app.IsGuest)
                .GroupBy(g => new
                {
                    g.ExecutableId,
                    g.ExecutableName,
                }).Select(n => new ExecutableExecutionInfoDTO()
                {
                    ExecutableId = n.Key.ExecutableId,
                    ExecutableName = n.Key.ExecutableName,

                    UniqueUsers = n.Select(item => item.UserSession == null ? 0 : item.UserSession.Id).Distinct().Count(),

                    UniqueSessions = n.Select(item => item.UserSession == null ? 0 : item.UserSession.Id).Distinct().Count(),

                    TotalExecutions = n.Count(),

                    TotalSeconds = n.Sum(item => item.Span),

                })
                .ToList();

            var totalExecutables = new List<ExecutableExecutionInfoDTO>();
            totalExecutables.AddRange(executablesTotals);
            totalExecutables.AddRange(guestExecutablesTotals);

            // Member and guest totals for the same executable are merged by summing. The average
            // is total seconds divided by summed sessions and then by BILL_CYCLE_SECONDS,
            // truncated by the long cast. For example, 7200 seconds over 2 sessions gives 3600
            // before that last division. Each group has at least one execution, so at least one
            // distinct session id, and the session sum is never zero.
            report.Executables = totalExecutables.GroupBy(g => new
            {
                g.ExecutableId,
                g.ExecutableName,
            })
                .Select(n => new ExecutableExecutionSummaryDTO()
                {
                    ExecutableId = n.Key.ExecutableId,
                    ExecutableName = n.Key.ExecutableName,

                    UniqueUsers = n.Sum(a => a.UniqueUsers),

                    TotalExecutions = n.Sum(a => a.TotalExecutions),

                    TotalSeconds = n.Sum(a => a.TotalSeconds),

                    TotalTime = DateConverters.MinutesToHoursString((long)(n.Sum(a => a.TotalSeconds) / BILL_CYCLE_SECONDS)),

                    AverageDailyExecutionTime = DateConverters.MinutesToHoursString((long)(n.Sum(a => a.TotalSeconds) / n.Sum(a => a.UniqueSessions) / BILL_CYCLE_SECONDS)),

                })
                .OrderByDescending(app => app.TotalSeconds).ToList();

            // Placeholders are added only for executables that have no computed entry, so an
            // executable never appears twice.
            foreach (var exe in applicationExecutables)
            {
                var existing = report.Executables.Where(a => a.ExecutableId == exe.ExecutableId).FirstOrDefault();
                if (existing == null)
                {
                    report.Executables.Add(exe);
                }
            }

            // The final order is by executable name, replacing the descending-time order applied
            // above.
            report.Executables = report.Executables.OrderBy(a => a.ExecutableName).ToList();

            // User group charts.
            var userGroupExisting = applications.Where(app => !app.IsGuest).Select(app => app.UserGroupId).Distinct().ToList();

            // One chart group is created per user group that has member executions. Its name is
            // looked up in the loaded list and is null if the id is not found there.
            var userGroupCharts = new Dictionary<int, ChartGroupDTO>();
            foreach (var group in userGroupExisting)
            {
                userGroupCharts.Add(group, new ChartGroupDTO()
                {
                    Name = userGroups.Where(a => a.Id == group).Select(a => a.Name).FirstOrDefault(),
                    GroupRecords = new List<ChartRecordDTO>(),
                });
            }

            bool hasGuests = false;
            // Guests count as present only when their summed span is positive, not merely when
            // guest records exist.
            var hasGuestsValue = applications.Where(app => app.IsGuest).Sum(a => a.Span);
            if (hasGuestsValue > 0)
            {
                hasGuests = true;
            }

            bool seriesExists = false;
            // A total series is added only when the user chart would otherwise show more than one
            // series: guests plus at least one group, or two or more groups.
            if ((hasGuests == true && userGroupExisting.Count > 0) || (userGroupExisting.Count > 1))
            {
                seriesExists = true;
            }

            var guestsGroup = new ChartGroupDTO()
            {
                Name = GuestsLiteral,
                GroupRecords = new List<ChartRecordDTO>(),
            };

            var totalGroup = new ChartGroupDTO()
            {
                Name = TotalLiteral,
                GroupRecords = new List<ChartRecordDTO>(),
            };

            // Host group charts.
            var hostGroupExisting = applications.Where(app => app.HostGroupId != null).Select(app => app.HostGroupId.Value).Distinct().ToList();

            // Host group names that are null fall back to the ungrouped label.
            var hostGroupCharts = new Dictionary<int, ChartGroupDTO>();
            foreach (var group in hostGroupExisting)
            {
                hostGroupCharts.Add(group, new ChartGroupDTO()
                {
                    Name = hostGroups.Where(a => a.Id == group).Select(a => a.Name ?? UngroupedLiteral).FirstOrDefault(),
                    GroupRecords = new List<ChartRecordDTO>(),
                });
            }

            // Executions with no host group are collected under key -1 in a separately labelled
            // series.
            bool hasNoHostGroup = false;
            if (applications.Where(app => app.HostGroupId == null).Count() > 0)
            {
                hasNoHostGroup = true;
                hostGroupCharts.Add(-1, new ChartGroupDTO()
                {
                    Name = UngroupedLiteral,
                    GroupRecords = new List<ChartRecordDTO>(),
                });
            }

            // Time split.
            var chartPeriod = ReportChartPeriodType.HOUR;
            // Partial days round up. For 1.5 days, the cast gives 1 and the check raises it to 2,
            // so the DAY period is chosen. An exact 24 hours stays at 1 and uses HOUR.
            var daysToReport = (int)filters.DateTo.Subtract(filters.DateFrom).TotalDays;
            if (filters.DateTo.Subtract(filters.DateFrom).TotalDays > daysToReport) daysToReport++;

            if (daysToReport > 1 && daysToReport <= 31)
            {
                chartPeriod = ReportChartPeriodType.DAY;
            }

            if (daysToReport > 31 && daysToReport <= 366)
            {
                chartPeriod = ReportChartPeriodType.MONTH;
            }

            if (daysToReport > 366)
            {
                chartPeriod = ReportChartPeriodType.MONTH;
            }

            // Each returned period supplies From, To and a Name, and the week start is passed on
            // for period boundaries.
            var chartPeriods = GetChartPeriods(filters.DateFrom, filters.DateTo, chartPeriod, startDay, null);
            foreach (var period in chartPeriods)
            {
                // An execution is kept if it overlaps the period. The copies are clipped below so
                // the original records stay intact for the other periods.
                List<ExecutableExecutionInfoDTO> appsInPeriod = applications.Where(app => app.EndTime >= period.From && app.StartTime < period.To).Select(app => new ExecutableExecutionInfoDTO()
                {
                    // Make a copy to avoid messing with the original values.
                    StartTime = app.StartTime,
                    EndTime = app.EndTime,
                    IsGuest = app.IsGuest,
                    UserGroupId = app.UserGroupId,
                    HostGroupId = app.HostGroupId,
                }).ToList();

                // Clipping limits each copy to the period. A run from 09:30 to 11:15 in a
                // 10:00–11:00 period becomes 10:00–11:00 with a span of 3600 seconds.
                appsInPeriod.ForEach(app =>
                {
                    app.StartTime = app.StartTime < period.From ? period.From : app.StartTime;
                    app.EndTime = app.EndTime > period.To ? period.To : app.EndTime;
                    app.Span = app.EndTime.Subtract(app.StartTime).TotalSeconds;
                });

                // The total point sums all clipped spans in the period, guests included.
                if (seriesExists == true)
                {
                    var point = new ChartRecordDTO();
                    point.Name = period.Name;
                    point.Value = (decimal)appsInPeriod.Sum(a => a.Span) / BILL_CYCLE_SECONDS;
                    totalGroup.GroupRecords.Add(point);
                }

                // A point is added for every period, even when its value is zero, so each series
                // has exactly one point per period in the same order.
                foreach (var group in userGroupExisting)
                {
                    var appsPerGroup = appsInPeriod.Where(app => !app.IsGuest && app.UserGroupId == group).ToList();
                    var point = new ChartRecordDTO();
                    point.Name = period.Name;
                    point.Value = (decimal)appsPerGroup.Sum(a => a.Span) / BILL_CYCLE_SECONDS;
                    userGroupCharts[group].GroupRecords.Add(point);
                }

                foreach (var group in hostGroupExisting)
                {
                    // Host group points cover guest and member executions alike, unlike the user
                    // group series.
                    var appsPerGroup = appsInPeriod.Where(app => app.HostGroupId != null && app.HostGroupId == group).ToList();
                    var point = new ChartRecordDTO();
                    point.Name = period.Name;
                    point.Value = (decimal)appsPerGroup.Sum(a => a.Span) / BILL_CYCLE_SECONDS;
                    hostGroupCharts[group].GroupRecords.Add(point);
                }

                if (hasNoHostGroup == true)
                {
                    var appsPerGroup = appsInPeriod.Where(app => app.HostGroupId == null).ToList();
                    var point = new ChartRecordDTO();
                    point.Name = period.Name;
                    point.Value = (decimal)appsPerGroup.Sum(a => a.Span) / BILL_CYCLE_SECONDS;
                    hostGroupCharts[-1].GroupRecords.Add(point);
                }

                if (hasGuests == true)
                {
                    var appsPerGroup = appsInPeriod.Where(app => app.IsGuest == true).ToList();
                    var point = new ChartRecordDTO();
                    point.Name = period.Name;
                    point.Value = (decimal)appsPerGroup.Sum(a => a.Span) / BILL_CYCLE_SECONDS;
                    guestsGroup.GroupRecords.Add(point);
                }
            }

            // The user group chart lists guests first, then each user group, then the total series
            // last.
            if (hasGuests == true)
            {
                report.HoursPerUserGroupChart.Add(guestsGroup);
            }

            foreach (var cfg in userGroupCharts)
            {
                report.HoursPerUserGroupChart.Add(cfg.Value);
            }

            if (seriesExists == true)
            {
                report.HoursPerUserGroupChart.Add(totalGroup);
            }

            // The host group chart includes the -1 ungrouped series when it exists.
            foreach (var day in hostGroupCharts)
            {
                report.HoursPerHostGroupChart.Add(day.Value);
            }

            return report;
        }
    }
}
