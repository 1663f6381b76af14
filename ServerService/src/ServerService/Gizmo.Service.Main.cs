/*
 * Builds a host usage report for a date range by combining per-session billing rows with session
 * timing data and host capacity, then reporting utilization and estimated revenue per host group.
 * Billing rows from fixed, time and rate usage are read inside one database context. They are
 * grouped by session, and their value is spread over the session's timed rows, clipped to the
 * report period. Each host group then sums those clipped rows for its hosts, compares them to seat
 * capacity over the period, and breaks them down by user group or by host and slot, depending on
 * the report type. A utilization chart is attached per group, and grand totals are accumulated
 * across all groups that were reported.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.Mvc.Razor.RuntimeCompilation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Embedded;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Primitives;
using Microsoft.OpenApi.Models;
using ReportEngine.Converters;
using Serilog;
using Serilog.Core;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Hosts;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Resources;
using System.Runtime;
using System.Runtime.Loader;
using System.Threading.Tasks;

namespace ServerService
{
    [Export(typeof(IGizmoService))]
    [Export(typeof(IHostService))]
    [Export(typeof(ILicenseManagmentService))]
    [Export(typeof(IConfigurableService))]
    [Export(typeof(IUserService))]
    [Export(typeof(IGizmoServiceLog))]
    [Export(typeof(IDBRepository))]
    [Export()]
    [Export(typeof(IGizmoDbContextProvider))]
    [Export(typeof(IGizmoDbContextProviderConcrete))]
    public partial class Service
    {

        /// <summary>
        /// Both filters.DateFrom and filters.DateTo must have values, because the session query
        /// below reads them through Nullable.Value, which throws when either is empty. A
        /// HostGroupId that matches no group throws EntityNotFoundException instead of returning an
        /// empty report.
        /// </summary>
        public async Task<HostUsageReportDTO> GetHostUsageReportDataAsync(HostUsageReportFilterDTO filters)
        {
            HostUsageReportDTO report = new()
            {
                DateFrom = filters.DateFrom,
                DateTo = filters.DateTo,
                HostUsageReportType = filters.HostUsageReportType,
            };

            // These localized texts name the synthetic group of hosts that have no group, and
            // label the per-slot sub-rows shown under a host.
            var resourceManager = ResourceManager;
            var ungroupedName = resourceManager.GetString("REPORTS_HOST_UNGROUPED");
            var slotText = resourceManager.GetString("REPORTS_HOST_SLOT");

            // These defaults stand when the matching business settings are missing or empty:
            // Monday as the first day of the week, and empty strings for the start and end of the
            // business day.
            var firstDay = DayOfWeek.Monday;
            var lunchStart = "";
            var lunchEnd = "";

            // The returned session rows drive both the cost spreading and the charts, and rows of
            // sessions that are still active have no EndTime yet.
            var userSessions = await this.GetUserSessionDetailsAsync(filters.DateFrom.Value, filters.DateTo.Value, null, null, null);

            // set endtime for active sessions.
            foreach(var session in userSessions.Where(a => !a.EndTime.HasValue))
            {
                // Active sessions are capped at now or at DateTo, whichever is earlier, so every
                // row has an end for the overlap tests below. TotalMinutes is then recomputed from
                // that capped end: a start of 10:00 with now at 11:30 gives 90.
                session.EndTime = DateTime.Now < filters.DateTo ? DateTime.Now : filters.DateTo;
                session.TotalMinutes = (decimal)session.EndTime.Value.Subtract(session.StartTime.Value).TotalMinutes;
                session.Duration = DateConverters.MinutesToHoursString((long)session.TotalMinutes);
            }

            // Collects cost rows from all three usage tables. A single session can contribute rows
            // from more than one table.
            var list = new List<UserSessionCostDTO>();

            // These are declared outside the using block so that they remain usable after the
            // context is disposed and the aggregation runs in memory.
            List<HostEndpoint> hosts;
            List<HostGroupDTO> hostList;
            List<ListItemDTO> userGroups;

            using (var dbctx = GetDbNonProxyContext())
            {
                if (filters.HostGroupId.HasValue)
                {
                    // The group is looked up only to confirm it exists and to copy its name into
                    // the report header.
                    var gr = await dbctx.HostGroups.FirstOrDefaultAsync(a => a.Id == filters.HostGroupId.Value);
                    if (gr != null)
                    {
                        report.HostGroupId = filters.HostGroupId;
                        report.HostGroupName = gr.Name;
                    }
                    else
                    {
                        throw new EntityNotFoundException(filters.HostGroupId.Value, typeof(HostGroup));
                    }
                }

                // Keeps hosts that existed during the period: undeleted hosts created before
                // DateTo, and deleted hosts whose ModifiedTime is at or after DateFrom. This list
                // later limits each group's hosts and supplies MaximumUsers for seat counting.
                hosts = await dbctx.HostEndpoint.Where(a => (!a.IsDeleted && a.CreatedTime < filters.DateTo) || (a.IsDeleted && a.ModifiedTime >= filters.DateFrom)).ToListAsync();

                // Every host group is loaded with its hosts, including hosts outside the period.
                // Those hosts are filtered out later against the hosts list.
                hostList = dbctx.HostGroups.Select(hostGroup => new HostGroupDTO()
                {
                    Id = hostGroup.Id,
                    Name = hostGroup.Name,
                    Hosts = hostGroup.Hosts.Select(
                        a => new HostDTO
                        {
                            Id = a.Id,
                            Name = a.Name
                            ,
                            CreatedTime = a.CreatedTime,
                            IsDeleted = a.IsDeleted,
                            ModifiedTime = a.ModifiedTime
                        }).ToList()
                }).ToList();
                // Hosts with no HostGroupId form a synthetic group with Id 0 and the localized
                // name. It only passes a HostGroupId filter whose value is 0. Its insert position
                // does not matter, because the main loop orders groups by name.
                var ungrouped = new HostGroupDTO { Id = 0, Name = ungroupedName };
                ungrouped.Hosts = await dbctx.Hosts.Where(a => !a.HostGroupId.HasValue).Select(a => new HostDTO
                {
                    Id = a.Id,
                    Name = a.Name,
                    CreatedTime = a.CreatedTime,
                    IsDeleted = a.IsDeleted,
                    ModifiedTime = a.ModifiedTime
                }).ToListAsync();
                hostList.Insert(0, ungrouped);

                // Each of the three usage queries keeps sessions that overlap the period: ended at
                // or after DateFrom or still open, and created before DateTo. Fixed usage takes
                // its Quantity straight from the invoice line.
                var usageFixed = await dbctx.UsageFixed.Join(dbctx.Sessions,
                        usageFixed => usageFixed.UserSessionId,
                        sessions => sessions.Id,
                        (usageFixed, sessions) => new { usageFixed, sessions })
                    .Where(a => (a.sessions.EndTime >= report.DateFrom || !a.sessions.EndTime.HasValue) &&
                                a.sessions.CreatedTime < report.DateTo).Select(a => new UserSessionCostDTO
                    {
                        Id = a.usageFixed.UserSessionId,
                        Quantity = a.usageFixed.InvoiceLine.Quantity,
                        Value = a.usageFixed.InvoiceLine.Total,
                        BilledSpan = a.usageFixed.Seconds,
                    }).ToListAsync();

                // For time usage, Quantity becomes invoice-line quantity multiplied by the
                // product's Minutes, reached by casting the line to InvoiceLineTime inside the
                // query. Two units of a 60-minute product therefore give 120.
                var usageHours = await dbctx.UsageTime.Join(dbctx.Sessions,
                        usageTime => usageTime.UserSessionId,
                        sessions => sessions.Id,
                        (usageTime, sessions) => new { usageTime, sessions })
                    .Where(a => (a.sessions.EndTime >= report.DateFrom || !a.sessions.EndTime.HasValue) &&
                                a.sessions.CreatedTime < report.DateTo).Select(a => new UserSessionCostDTO
                    {
                        Id = a.usageTime.UserSessionId,
                        Quantity = a.usageTime.InvoiceLine.Quantity * ((InvoiceLineTime)a.usageTime.InvoiceLine).Product.Minutes,
                        Value = a.usageTime.InvoiceLine.Total,
                        BilledSpan = a.usageTime.Seconds,
                    }).ToListAsync();

                // For rate usage, Quantity is the billed seconds divided by BILL_CYCLE_SECONDS
                // inside the query. The rows are then switched to in-memory enumeration, where the
                // result is cast to decimal to match UserSessionCostDTO.
                var usageMinutes = dbctx.UsageRate.Join(dbctx.Sessions,
                        usageRate => usageRate.UserSessionId,
                        sessions => sessions.Id,
                        (usageRate, sessions) => new { usageRate, sessions })
                    .Where(a => (a.sessions.EndTime >= report.DateFrom || !a.sessions.EndTime.HasValue) &&
                                a.sessions.CreatedTime < report.DateTo).Select(a => new
                    {
                        SessionId = a.usageRate.UserSessionId,
                        Quantity = a.usageRate.Seconds / BILL_CYCLE_SECONDS,
                        Value = a.usageRate.Total,
                        BilledSpan = a.usageRate.Seconds,
                    }).AsEnumerable().Select(a => new UserSessionCostDTO
                    {
                        Id = a.SessionId,
                        Quantity = (decimal)a.Quantity,
                        Value = a.Value,
                        BilledSpan = a.BilledSpan,
                    }).ToList();

                list.AddRange(usageFixed);
                list.AddRange(usageHours);
                list.AddRange(usageMinutes);

                // User groups are ordered by name. They are used only by the Host report type to
                // break each host group's totals down per user group.
                userGroups = dbctx.UserGroups.Select(a => new ListItemDTO { Id = a.Id, Name = a.Name }).OrderBy(a => a.Name).ToList();

                // BUSINESS_START_WEEK_DAY is converted to a DayOfWeek for the chart's week
                // buckets. BUSINESS_DAY_START and BUSINESS_DAY_END below are passed through as raw
                // strings.
                var d1 = await dbctx.Settings.Where(a => a.Name == "BUSINESS_START_WEEK_DAY").FirstOrDefaultAsync();
                if (d1 != null && !string.IsNullOrEmpty(d1.Value))
                {
                    firstDay = DateConverters.DayToWeekDay(d1.Value);
                }
                var d2 = await dbctx.Settings.Where(a => a.Name == "BUSINESS_DAY_START").FirstOrDefaultAsync();
                if (d2 != null && !string.IsNullOrEmpty(d2.Value))
                {
                    lunchStart = d2.Value;
                }
                var d3 = await dbctx.Settings.Where(a => a.Name == "BUSINESS_DAY_END").FirstOrDefaultAsync();
                if (d3 != null && !string.IsNullOrEmpty(d3.Value))
                {
                    lunchEnd = d3.Value;
                }
            }

            // Usage rows never set HostId, so this groups by session Id alone. Sum adds up all
            // usage rows of a session, of whatever kind.
            var sessionCosts = list
                .GroupBy(g => new { g.Id, g.HostId })
                .Select(hostGroups =>
                    new
                    {
                        Value = hostGroups.Sum(a => a.Value),
                        Quantity = hostGroups.Sum(a => a.Quantity),
                        BilledSpan = hostGroups.Sum(a => a.BilledSpan),
                        SessionChanges = userSessions.Where(a => a.Id == hostGroups.Key.Id).ToList(),
                    }
                ).ToList();

            // proportionally divide USAGE value to available minutes in a session.
            var proportionalSessionCosts = new List<UserSessionCostDTO>();
            // A session with usage rows but no matching entry in userSessions has no
            // SessionChanges, so it adds nothing to the report.
            foreach (var sessionCost in sessionCosts)
            {
                foreach (var session in sessionCost.SessionChanges)
                {
                    // Only timed rows that overlap the period are costed. Each overlapping row is
                    // clipped to the period, so billedSpan counts only seconds inside it. A row
                    // from 23:00 to 01:00 on a one-day period ending at 24:00 is clipped to
                    // 23:00–24:00, which gives 3600 seconds.
                    if (session.EndTime >= filters.DateFrom && session.StartTime < filters.DateTo)
                    {
                        var startTime = session.StartTime < filters.DateFrom ? filters.DateFrom : session.StartTime;
                        var endTime = (session.EndTime > filters.DateTo) ? filters.DateTo : session.EndTime;
                        var billedSpan = endTime.Value.Subtract(startTime.Value).TotalSeconds;

                        // Value is the session's value per unit of Quantity, multiplied by the
                        // clipped span expressed in BILL_CYCLE_SECONDS units, and it is 0 when
                        // Quantity is 0. For example, Value 12 over Quantity 120 gives 0.1 per
                        // unit. Quantity itself is the whole-session total copied onto every row,
                        // and StartTime and EndTime keep the unclipped times.
                        UserSessionCostDTO newCost = new UserSessionCostDTO
                        {
                            HostId = session.HostId,
                            Slot = session.Slot,
                            UserId = session.UserId,
                            UserGroupId = session.UserGroupId,

                            Quantity = sessionCost.Quantity,
                            Value = sessionCost.Quantity > 0 ? sessionCost.Value / sessionCost.Quantity * (decimal)(billedSpan / BILL_CYCLE_SECONDS) : 0,
                            BilledSpan = billedSpan,

                            StartTime = session.StartTime.Value,
                            EndTime = session.EndTime.Value,
                        };

                        proportionalSessionCosts.Add(newCost);
                    }
                }
            }

            // Despite its name, this holds the whole period's length in whole minutes: a one-day
            // period gives 1440. It is zero when DateFrom equals DateTo, which the percentage
            // guards below allow for.
            var HOURS_PER_DAY = Math.Round(report.DateTo.Value.Subtract(report.DateFrom.Value).TotalMinutes);
            long totalHoursUsed = 0;
            decimal totalEstimatedRevenue = 0;
            // Includes the synthetic ungrouped entry. Output order follows the group name.
            foreach (var hostGroup in hostList.OrderBy(a => a.Name))
            {
                if (
                    (!filters.HostGroupId.HasValue || filters.HostGroupId.Value == hostGroup.Id)
                    )
                {
                    // Restricts the group's hosts to those that existed during the period, so
                    // hosts created later or deleted earlier add neither seats nor usage.
                    var groupHosts =
                        hostGroup.Hosts
                        .Where(g => hosts.Select(h => h.Id).Contains(g.Id))
                        .Select(g => g.Id).ToArray();

                    int totalSeats = 0;
                    foreach (var hostEndpoint in hosts)
                    {
                        if (groupHosts.Contains(hostEndpoint.Id))
                        {
                            // A host adds MaximumUsers - 1 extra seats on top of the one counted
                            // by groupHosts.Length. Hosts with MaximumUsers 1 and 3 give
                            // totalSeats 2 and 4 seats available in all.
                            totalSeats += hostEndpoint.MaximumUsers - 1;
                        }
                    }

                    var totalHoursAvailable = groupHosts.Length + totalSeats;

                    // A group with no hosts in the period is left out of the report completely and
                    // adds nothing to the grand totals.
                    if (totalHoursAvailable == 0) continue;

                    // Capacity is the period length in minutes times the seat count: 1440 × 4 =
                    // 5760 for the example above.
                    var totalMinutes = (long)HOURS_PER_DAY * totalHoursAvailable;

                    // Used time is the clipped BilledSpan summed over rows on this group's hosts,
                    // divided by BILL_CYCLE_SECONDS and truncated to a whole number.
                    long groupSecondsUsed = (long)(proportionalSessionCosts
                        .Where(a => groupHosts
                            .Contains(a.HostId))
                        .Sum(a => a.BilledSpan) / BILL_CYCLE_SECONDS);
                    decimal groupEstimatedRevenue = proportionalSessionCosts
                        .Where(a => groupHosts.Contains(a.HostId))
                        .Sum(a => a.Value);

                    // These running totals cover only groups that passed the filter and have
                    // hosts. They are formatted into the report header after the loop.
                    totalHoursUsed += groupSecondsUsed;
                    totalEstimatedRevenue += groupEstimatedRevenue;

                    // UtilizationPercentage is used time over capacity, rounded to two decimals:
                    // 1440 used out of 5760 gives 25.00.
                    HostGroupUsageInfoDTO hostGroupUsageInfo = new HostGroupUsageInfoDTO
                    {
                        HostGroupId = hostGroup.Id,
                        HostGroupName = hostGroup.Name,
                        TotalEstimatedRevenue = groupEstimatedRevenue,
                        TotalMinutesUsed = groupSecondsUsed,
                        TotalMinutes = totalMinutes.ToString(),
                        TotalHoursUsed = DateConverters.MinutesToHoursString(groupSecondsUsed),
                        UtilizationPercentage = totalMinutes == 0 ? 0 : (decimal)Math.Round((double)groupSecondsUsed / totalMinutes * 100, 2)
                    };

                    // The Host report type breaks the group down by user group, using rows on this
                    // group's hosts whose UserGroupId matches.
                    if (filters.HostUsageReportType == HostUsageReportTypes.Host)
                    {
                        foreach(var userGroup in userGroups)
                        {
                            GroupSessionsEstimationDTO estimation = new GroupSessionsEstimationDTO();
                            // calculate totals
                            estimation.Name = userGroup.Name;
                            estimation.Value = proportionalSessionCosts
                                .Where(a => groupHosts.Contains(a.HostId) && a.UserGroupId == userGroup.Id)
                                .Sum(a => a.Value);
                            estimation.Quantity = proportionalSessionCosts
                                .Where(a => groupHosts.Contains(a.HostId) && a.UserGroupId == userGroup.Id)
                                .Sum(a => a.Quantity);
                            // Revenue share is measured against the group's revenue, and hour
                            // share against the group's used time, with 0 when the divisor is 0.
                            estimation.EstimatedRevenuePercentage = groupEstimatedRevenue == 0 ? 0 : estimation.Value / groupEstimatedRevenue * 100.0m;
                            estimation.TotalMinutes = (long)(
                                proportionalSessionCosts.Where(a => groupHosts.Contains(a.HostId) && a.UserGroupId == userGroup.Id)
                                .Sum(a => a.BilledSpan) / BILL_CYCLE_SECONDS);
                            estimation.Duration = DateConverters.MinutesToHoursString((long)estimation.TotalMinutes);
                            estimation.HoursPercentage = groupSecondsUsed == 0 ? 0 : estimation.TotalMinutes / (decimal)groupSecondsUsed * 100.0m;


                            // User groups with no value, quantity or time on these hosts are left
                            // out of the breakdown.
                            if (estimation.Value != 0 || estimation.Quantity != 0 || estimation.TotalMinutes != 0)
                            {
                                hostGroupUsageInfo.GroupSessionsEstimations.Add(estimation);
                            }
                        }
                    }

                    // The UserGroup report type breaks the group down per host, in name order.
                    // Every host in the period gets a row, even one with no usage.
                    if (filters.HostUsageReportType == HostUsageReportTypes.UserGroup)
                    {
                        var hostList2 = hostGroup.Hosts
                        .Where(g => hosts.Select(h => h.Id).Contains(g.Id))
                        .OrderBy(g => g.Name)
                        .Select(g => new { Id = g.Id, Name = g.Name }).ToList();
                        foreach (var host in hostList2)
                        {
                            GroupSessionsEstimationDTO estimation = new GroupSessionsEstimationDTO();
                            // calculate totals
                            estimation.Name = host.Name;
                            estimation.Value = proportionalSessionCosts
                                .Where(a => a.HostId == host.Id).Sum(a => a.Value);
                            estimation.Quantity = proportionalSessionCosts
                                .Where(a => a.HostId == host.Id).Sum(a => a.Quantity);
                            estimation.EstimatedRevenuePercentage = groupEstimatedRevenue == 0 ? 0 : estimation.Value / groupEstimatedRevenue * 100.0m;
                            estimation.TotalMinutes = (long)(
                                proportionalSessionCosts
                                .Where(a => a.HostId == host.Id)
                                .Sum(a => a.BilledSpan) / BILL_CYCLE_SECONDS);
                            estimation.Duration = DateConverters.MinutesToHoursString((long)estimation.TotalMinutes);
                            // Unlike the user-group breakdown, this share is measured against the
                            // whole period's minutes rather than the group's used time.
                            estimation.HoursPercentage = HOURS_PER_DAY == 0 ? 0 : estimation.TotalMinutes / (decimal)HOURS_PER_DAY * 100.0m;
                            hostGroupUsageInfo.GroupSessionsEstimations.Add(estimation);

                            // Slot sub-rows are added only when a host has cost rows from more
                            // than one slot. A host used from a single slot keeps
                            // SubGroupSessionsEstimations unset.
                            List<int> slots = proportionalSessionCosts.Where(a => a.HostId == host.Id).Select(a => a.Slot).Distinct().ToList();
                            if (slots.Count > 1)
                            {
                                estimation.SubGroupSessionsEstimations = new List<GroupSessionsEstimationDTO>();
                                foreach (var slot in slots)
                                {
                                    GroupSessionsEstimationDTO subEstimation = new GroupSessionsEstimationDTO();
                                    // calculate totals
                                    subEstimation.Name = $"{slotText} {slot + 1}";
                                    subEstimation.Value = proportionalSessionCosts
                                        .Where(a => a.HostId == host.Id && a.Slot == slot).Sum(a => a.Value);
                                    subEstimation.Quantity = proportionalSessionCosts
                                        .Where(a => a.HostId == host.Id && a.Slot == slot).Sum(a => a.Quantity);
                                    subEstimation.EstimatedRevenuePercentage = groupEstimatedRevenue == 0 ? 0 : subEstimation.Value / groupEstimatedRevenue * 100.0m;
                                    subEstimation.TotalMinutes = (long)(proportionalSessionCosts
                                        .Where(a => a.HostId == host.Id && a.Slot == slot)
                                        .Sum(a => a.BilledSpan) / BILL_CYCLE_SECONDS);
                                    subEstimation.Duration = DateConverters.MinutesToHoursString((long)subEstimation.TotalMinutes);
                                    subEstimation.HoursPercentage = HOURS_PER_DAY == 0 ? 0 : subEstimation.TotalMinutes / (decimal)HOURS_PER_DAY * 100.0m;
                                    estimation.SubGroupSessionsEstimations.Add(subEstimation);
                                }
                            }
                        }
                    }

                    // The period length in days is rounded up, so 1.5 days counts as 2. The result
                    // selects the chart bucket: up to 3 days is Day, 4 to 93 is Week, 94 to 366 is
                    // Month, and anything longer is Year.
                    var diff1 = (int)report.DateTo.Value.Subtract(report.DateFrom.Value).TotalDays;
                    if (report.DateTo.Value.Subtract(report.DateFrom.Value).TotalDays > diff1)
                    {
                        diff1++;
                    }
                    ReportChartPeriodType periodType = ReportChartPeriodType.Day;
                    if (diff1 > 3 && diff1 <= 93)
                    {
                        periodType = ReportChartPeriodType.Week;
                    }
                    if (diff1 > 93 && diff1 <= 366)
                    {
                        periodType = ReportChartPeriodType.Month;
                    }
                    if (diff1 > 366)
                    {
                        periodType = ReportChartPeriodType.Year;
                    }

                    // The chart uses the raw session rows on this group's hosts, with active
                    // sessions already capped but not clipped to the period, rather than the cost
                    // rows.
                    var reportUserSessions = userSessions.Where(a => groupHosts.Contains(a.HostId)).ToList();

                    hostGroupUsageInfo.UtilizationChart = GetUtilizationChart(report.DateFrom.Value, report.DateTo.Value, reportUserSessions,
                        periodType, firstDay, totalHoursAvailable, lunchStart, lunchEnd);

                    // Only groups that reached this point appear in the report, in the name order
                    // of the loop.
                    report.HostGroups.Add(hostGroupUsageInfo);
                }
            }

            // The grand total of used time is formatted through the same converter as the
            // per-group values, and revenue is stored as the raw decimal sum.
            report.TotalHoursUsed = DateConverters.MinutesToHoursString(totalHoursUsed);
            report.TotalEstimatedRevenue = totalEstimatedRevenue;
            return report;
        }
    }
}
