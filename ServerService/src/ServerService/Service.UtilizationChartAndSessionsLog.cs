/*
 * Builds report data: chart series over time buckets and a sessions-log report. GetChartPeriods
 * cuts a date range into named From/To buckets, and the chart type picks the bucket size: a Day
 * chart gets hourly buckets, Week gets daily, Month gets weekly and Year gets monthly.
 * GetUtilizationChart and GetFinancialChart both walk those buckets and filter their input lists
 * by each bucket's bounds. GetSessionsLogReportAsync resolves the user, host and operator filters
 * against the database first, then loads sessions with UserLoginSessionInfoGet after the context
 * is disposed.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using ServerService.Reporting;
using SharedLib;
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;


namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, Microsoft.Extensions.Hosting.IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, Gizmo.Server.Services.Repositories.IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, Gizmo.Server.Services.Repositories.IDatabaseTransactionsService
    {
        /// <summary>
        /// Returns one record per bucket from GetChartPeriods. Each record holds the available
        /// computer-seconds, the seconds covered by sessions, and their ratio as a percentage.
        /// </summary>
        public List<PeriodUtilizationChartRecordDTO> GetUtilizationChart(DateTime dateFrom, DateTime dateTo, List<UserSessionDetailsDTO> sessionParts, ReportChartPeriodType charType, DayOfWeek startWeekDay, int computers, string dayStartTime, string dayEnd)
        {
            var utilization = new List<PeriodUtilizationChartRecordDTO>();

            var periods = GetChartPeriods(dateFrom, dateTo, charType, startWeekDay, dayStartTime);
            foreach (var period in periods)
            {
                // Keeps sessions that overlap the bucket. A session ending exactly at period.From
                // passes the test but adds zero seconds. A null StartTime or EndTime fails the
                // comparison, so such parts are dropped here before the .Value cast below.
                var sessions = sessionParts.Where(sessionPart => sessionPart.EndTime >= period.From && sessionPart.StartTime < period.To).ToList();
                //Total period seconds (86400 seconds per day)
                int periodSeconds = (int)period.To.Subtract(period.From).TotalSeconds;
                // Only hourly (Day chart) buckets use their full length. Longer buckets are scaled
                // by the share of a day that is working time. Example: if GetWorkingDaySeconds
                // returns 43200, the ratio is 0.5 and a 86400-second day bucket counts as 43200.
                if (charType != ReportChartPeriodType.Day)
                {
                    int workingDaySeconds = GetWorkingDaySeconds(dayStartTime, dayEnd);
                    double ratio = workingDaySeconds / 86400d;
                    periodSeconds = (int)(periodSeconds * ratio);
                }
                // Total seconds for all computers (if computers > 1)
                periodSeconds = periodSeconds * computers;
                //Used seconds for period
                int usedSeconds = 0;
                // Clips each session to the bucket and sums the overlap. Example: bucket
                // 10:00–11:00 and session 10:30–12:00 give from 10:30 and to 11:00, which adds
                // 1800 seconds.
                foreach (var sessionPart in sessions)
                {
                    DateTime from = period.From;
                    DateTime to = period.To;
                    if (sessionPart.StartTime > from)
                        from = sessionPart.StartTime.Value;
                    if (sessionPart.EndTime < to)
                        to = (DateTime)sessionPart.EndTime;
                    usedSeconds += (int)to.Subtract(from).TotalSeconds;
                }
                // Value is usedSeconds as a percentage of periodSeconds, and it is not capped at
                // 100. Example: 1800 used over 3600 seconds × 2 computers = 7200 gives 25. A zero
                // total, such as computers = 0, yields 0 instead of dividing by zero.
                utilization.Add(new PeriodUtilizationChartRecordDTO()
                {
                    Name = period.Name,
                    TotalSeconds = periodSeconds,
                    UsedSeconds = usedSeconds,
                    Value = periodSeconds == 0 ? 0 : (decimal)((double)usedSeconds / (double)periodSeconds * 100)
                });
            }
            return utilization;
        }
        /// <summary>
        /// Returns one net money value per bucket. Each input list is filtered by the bucket's
        /// half-open [From, To) range and summed.
        /// </summary>
        public List<ChartRecordDTO> GetFinancialChart(DateTime dateFrom, DateTime dateTo,
                 List<AccountTransactionDTO> accountTransactions, List<RegisterTransactionDTO> registerTransactions,
                     List<InvoicePaymentDTO> pastInvoicesPaid,
                     List<InvoicePaymentDTO> invoicesPaid, List<InvoicePaymentDTO> voidedInvoicesPaid, ReportChartPeriodType charType, DayOfWeek weekStartDay, string dayStartHour)
        {
            var plotResults = new List<ChartRecordDTO>();
            var periods = GetChartPeriods(dateFrom, dateTo, charType, weekStartDay, dayStartHour);
            foreach (var period in periods)
            {
                var plotResult = new ChartRecordDTO();
                // Deposits and withdrawals are bucketed by CreatedTime. A bucket with no matching
                // transactions sums to 0.
                decimal deposited = accountTransactions.Where(a => a.CreatedTime >= period.From && a.CreatedTime < period.To && a.TransactionType == DepositTransactionType.Deposit).Sum(a => a?.Amount) ?? 0;
                decimal withdrawn = accountTransactions.Where(a => a.CreatedTime >= period.From && a.CreatedTime < period.To && a.TransactionType == DepositTransactionType.Withdrawl).Sum(a => a?.Amount) ?? 0;

                // Counts payments whose method id is -1, -2 or positive. Id 0 and other negative
                // ids are left out.
                decimal revenue = invoicesPaid.Where(a => a.CreatedTime >= period.From && a.CreatedTime < period.To && (a.PaymentMethodId==-1||a.PaymentMethodId==-2|| a.PaymentMethodId>0)).Sum(a => a?.Amount) ?? 0;

                // pastInvoicesPaid uses the same time and method filter and is added as a separate
                // term.
                decimal pastRevenue = pastInvoicesPaid.Where(a => a.CreatedTime >= period.From && a.CreatedTime < period.To && (a.PaymentMethodId == -1 || a.PaymentMethodId == -2 || a.PaymentMethodId > 0)).Sum(a => a?.Amount) ?? 0;

                // Refunds are bucketed by VoidCreatedTime, so a refund lands in the bucket when
                // the void happened, not when the invoice was paid. They are filtered by
                // RefundMethodId with the same -1/-2/positive rule.
                decimal refund = voidedInvoicesPaid.Where(a => a.VoidCreatedTime >= period.From && a.VoidCreatedTime < period.To && (a.RefundMethodId == -1 || a.RefundMethodId == -2 || a.RefundMethodId > 0)).Select(a => (decimal?)a.RefundedAmount).Sum() ?? 0;

                // Example: deposited 100, withdrawn 20, revenue 50, pastRevenue 10 and refund 5
                // give 135.
                decimal plotValue = deposited - withdrawn + revenue + pastRevenue - refund;
                plotResult.Name = period.Name;
                plotResult.Value = plotValue;
                plotResults.Add(plotResult);
            }
            return plotResults;
        }
        /// <summary>
        /// Both chart builders depend on this method, so changing bucket bounds changes both.
        /// </summary>
        public List<ChartRecordPeriodDTO> GetChartPeriods(DateTime dateFrom, DateTime dateTo, ReportChartPeriodType charType, DayOfWeek weekStartDay, string dayStartHour)
        {
            var periods = new List<ChartRecordPeriodDTO>();

            // The range is widened to whole days. dayFrom is midnight of the first day and dayTo
            // is 23:59:59 of the last day.
            var dayFrom = new DateTime(dateFrom.Year, dateFrom.Month, dateFrom.Day);
            var dayTo = new DateTime(dateTo.Year, dateTo.Month, dateTo.Day, 23, 59, 59);

            // Counts days, rounding up. Example: 1 Mar 00:00 to 3 Mar 12:00 truncates to 2, and
            // the raw span of 2.5 days exceeds that, so the count becomes 3.
            var elapsedDays = (int)dayTo.Subtract(dayFrom).TotalDays;
            if (dateTo.Subtract(dateFrom).TotalDays > elapsedDays)
                elapsedDays = elapsedDays + 1;



            int sessionStartHour = 0;
            int sessionStartMin = 0;
            int sessionStartSec = 0;
            // dayStartHour must have three colon-separated integer parts such as "06:00:00". Fewer
            // parts throw IndexOutOfRangeException and non-numeric parts throw FormatException.
            if (!string.IsNullOrEmpty(dayStartHour))
            {
                var split = dayStartHour.Split(':');
                sessionStartHour = System.Convert.ToInt32(split[0]);
                sessionStartMin = System.Convert.ToInt32(split[1]);
                sessionStartSec = System.Convert.ToInt32(split[2]);
            }
            //If cashiersession start time is set we use that as day start
            DateTime dateStart = new DateTime(dateFrom.Year, dateFrom.Month, dateFrom.Day, sessionStartHour, sessionStartMin, sessionStartSec);
            // The day start must not fall after dateFrom. Example: dateFrom 1 Mar 03:00 with a
            // 06:00 day start gives 1 Mar 06:00, which is later, so dateStart moves to 06:00 on
            // the previous day.
            if (!string.IsNullOrEmpty(dayStartHour) && dateStart > dateFrom)
                dateStart = dateStart.AddDays(-1);
            switch (charType)
            {
                case ReportChartPeriodType.Day:
                    // Hourly buckets start at dateFrom's exact time, not on the hour, and the
                    // count is rounded up. Example: 10:15 to 12:45 is 2.5 hours, giving 3 buckets,
                    // and the last one is clipped to 12:15–12:45.
                    var elapsedHours = (int)dateTo.Subtract(dateFrom).TotalHours;
                    if (dateTo.Subtract(dateFrom).TotalHours > elapsedHours)
                        elapsedHours = elapsedHours + 1;
                    for (int i = 0; i < elapsedHours; i++)
                    {
                        var from = new DateTime(dateFrom.Year, dateFrom.Month, dateFrom.Day, dateFrom.Hour, dateFrom.Minute, dateFrom.Second).AddHours(i);
                        var to = new DateTime(dateFrom.Year, dateFrom.Month, dateFrom.Day, dateFrom.Hour, dateFrom.Minute, dateFrom.Second).AddHours(i + 1);
                        if (to > dateTo)
                            to = dateTo;

                        // ToShortTimeString uses the current culture, so bucket names depend on
                        // the server's locale.
                        periods.Add(new ChartRecordPeriodDTO() { Name = from.ToShortTimeString(), From = from, To = to });
                    }
                    break;
                case ReportChartPeriodType.Week:
                    // Daily buckets run from day start to day start, beginning at dateStart. Only
                    // the first From is clipped to dateFrom, and To is not clipped to dateTo.
                    // fromStr is taken before clipping, so the name shows the unclipped date.
                    for (int i = 0; i < elapsedDays; i++)
                    {
                        var from = new DateTime(dateStart.Year, dateStart.Month, dateStart.Day, sessionStartHour, sessionStartMin, sessionStartSec).AddDays(i);
                        var to = new DateTime(dateStart.Year, dateStart.Month, dateStart.Day, sessionStartHour, sessionStartMin, sessionStartSec).AddDays(i + 1);
                        var fromStr = from.ToShortDateString();
                        if (from < dateFrom)
                            from = dateFrom;
                        periods.Add(new ChartRecordPeriodDTO() { Name = fromStr, From = from, To = to });
                    }
                    break;
                case ReportChartPeriodType.Month:
                    // Weekly buckets are aligned to weekStartDay, which may be before dateFrom.
                    // Their first From and last To are clipped to the requested range.
                    var weekStartDate = dateStart;
                    // The walk back to weekStartDay runs only when dateStart is not already on
                    // weekStartDay.
                    if (weekStartDate.DayOfWeek != weekStartDay)
                        for (; weekStartDate.DayOfWeek != weekStartDay; weekStartDate = weekStartDate.AddDays(-1)) ;

                    // Counts weeks from the aligned start, rounding up. Example: Monday 4 Mar
                    // 00:00 to 17 Mar 23:59:59 is about 13.99 days; 1.99 truncates to 1, and the
                    // remainder adds one, giving 2 weeks.
                    var elapsedWeeks = dateTo.Subtract(weekStartDate).TotalDays;
                    var totalElapsedWeeks = (int)(elapsedWeeks / 7);
                    if (elapsedWeeks % 7 != 0)
                        totalElapsedWeeks += 1;

                    for (int i = 0; i < totalElapsedWeeks; i++)
                    {
                        var from = new DateTime(weekStartDate.Year, weekStartDate.Month, weekStartDate.Day, sessionStartHour, sessionStartMin, sessionStartSec).AddDays(i * 7);
                        var to = new DateTime(weekStartDate.Year, weekStartDate.Month, weekStartDate.Day, sessionStartHour, sessionStartMin, sessionStartSec).AddDays((i + 1) * 7);
                        if (from < dateFrom)
                            from = dateFrom;
                        if (to > dateTo)
                            to = dateTo;

                        // Names show the clipped range as "from-to", with short dates in the
                        // current culture.
                        periods.Add(new ChartRecordPeriodDTO() { Name = from.ToShortDateString() + "-" + to.ToShortDateString(), From = from, To = to });
                    }
                    break;
                case ReportChartPeriodType.Year:
                    // Monthly buckets are snapped to the first of dateStart's month at the
                    // day-start time.
                    if (dateStart.Day != 1)
                    {
                        dateStart = new DateTime(dateStart.Year, dateStart.Month, 1, sessionStartHour, sessionStartMin, sessionStartSec);
                    }
                    // Months are the calendar months the range touches. Example: 1 Feb to 3 Apr
                    // gives 3 months.
                    int totalElapsedMonths = (dateTo.Year - dateStart.Year) * 12 + dateTo.Month - dateStart.Month;
                    // The last partial month is added only when dateTo lies strictly past the
                    // whole-month boundary. A dateTo exactly on it adds nothing.
                    if (dateTo > dateStart.AddMonths(totalElapsedMonths))
                        totalElapsedMonths = totalElapsedMonths + 1;
                    for (int i = 0; i < totalElapsedMonths; i++)
                    {
                        var from = new DateTime(dateStart.Year, dateStart.Month, dateStart.Day, sessionStartHour, sessionStartMin, sessionStartSec).AddMonths(i);
                        var to = new DateTime(dateStart.Year, dateStart.Month, dateStart.Day, sessionStartHour, sessionStartMin, sessionStartSec).AddMonths(i + 1);

                        // The month code is taken before clipping and uses the invariant culture,
                        // so names are English abbreviations regardless of locale.
                        var monthCode = from.ToString("MMM", CultureInfo.InvariantCulture);
                        if (from < dateFrom)
                            from = dateFrom;
                        if (to > dateTo)
                            to = dateTo;
                        periods.Add(new ChartRecordPeriodDTO() { Name = monthCode, From = from, To = to });
                    }
                    break;
            }
            return periods;
        }

        /// <summary>
        /// filters is modified here: UserId is overwritten with the resolved user or cleared. That
        /// updated value is what the session query receives.
        /// </summary>
        public async Task<ServerService.Reporting.Reports.Users.SessionsLogReportDTO> GetSessionsLogReportAsync(ServerService.Reporting.Reports.Users.SessionsLogReportFilterDTO filters)
        {
            var report = new ServerService.Reporting.Reports.Users.SessionsLogReportDTO { DateFrom = filters.DateFrom, DateTo = filters.DateTo };
            // The context is used only for the lookups and is disposed before sessions are loaded.
            using (var db = GetDbNonProxyContext())
            {
                UserMember user = null;
                //If user id is provided it has priotity over user name

                if (filters.UserId.HasValue)
                {
                    // UserId takes precedence over UserName; the name is consulted only when no id
                    // is given.
                    user = await db.UsersMember.Where(a => a.Id == filters.UserId.Value).FirstOrDefaultAsync();
                }
                if (!filters.UserId.HasValue && !string.IsNullOrEmpty(filters.UserName))
                {
                    // Matches usernames by prefix and takes the first row. No ordering is applied,
                    // so when several usernames share the prefix, the database decides which one
                    // is returned.
                    user = await db.UsersMember.Where(a => a.Username.StartsWith(filters.UserName)).FirstOrDefaultAsync();
                }
                // An unknown id throws EntityNotFoundException. An unmatched or empty name does
                // not throw; it sets UserId to null, so null is passed for the user.
                if (user != null)
                {
                    filters.UserId = user.Id;
                    report.UserId = user.Id;
                    report.UserName = user.Username;
                }
                else if (filters.UserId.HasValue)
                    throw new EntityNotFoundException(filters.UserId.Value, typeof(UserMember));
                else
                    filters.UserId = null;


                // A given HostId must exist, or EntityNotFoundException is thrown. On success, its
                // name is copied into the report.
                if (filters.HostId.HasValue)
                {
                    var host = await db.Hosts.Where(a => a.Id == filters.HostId.Value).FirstOrDefaultAsync();
                    if (host != null)
                    {
                        report.HostId = filters.HostId;
                        report.HostName = host.Name;
                    }
                    else throw new EntityNotFoundException(filters.HostId.Value, typeof(Gizmo.DAL.Entities.Host));
                }
                // Operators are checked the same way as hosts, and the operator's Username is
                // copied into the report.
                if (filters.OperatorId.HasValue)
                {
                    var employee = await db.UsersOperator.Where(a => a.Id == filters.OperatorId.Value).FirstOrDefaultAsync();
                    if (employee != null)
                    {
                        report.OperatorId = filters.OperatorId;
                        report.OperatorName = employee.Username;
                    }
                    else throw new EntityNotFoundException(filters.OperatorId.Value, typeof(UserOperator));
                }
            }

            // The session query runs on a thread-pool task, and ToList materializes the results
            // inside that task. It uses the possibly rewritten filters.UserId.
            report.Sessions = await Task.Run(() => UserLoginSessionInfoGet(filters.UserId, filters.OperatorId, filters.HostId, filters.DateFrom, filters.DateTo).ToList());

            return report;
        }
    }
}
