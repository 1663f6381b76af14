/*
 * Builds the overview report for a date range by combining account, register, invoice and payment
 * records from the period with operators, shifts, members, sessions, user groups, hosts and
 * endpoints read through one database context. Members and guests are totalled separately for
 * sessions and revenue. Operators and user groups get their own breakdowns. The loaded lists feed
 * GetUtilizationChart and GetFinancialChart, and the utilization chart's totals then drive the
 * average utilization percentage. The returned DTO carries the filter dates, both charts,
 * per-operator and per-group rows, member counters and revenue totals.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Web.Api.Model;
using IDatabaseLogService = Gizmo.Server.Services.Repositories.IDatabaseLogService;
using IDatabaseTransactionsService = Gizmo.Server.Services.Repositories.IDatabaseTransactionsService;
using IEventSource = Gizmo.Server.Services.Repositories.IEventSource;
using Gizmo.Server.Services.Repositories;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, Microsoft.Extensions.Hosting.IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, ServerService.IReportsService, ServerService.IBackupService, ServerService.ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {

        /// <summary>
        /// Reads DateFrom and DateTo from filters and uses them as a half-open range throughout.
        /// Records count when they end on or after DateFrom, or have no end, and start before
        /// DateTo.
        /// </summary>
        public async Task<ServerService.Reporting.Reports.Overview.OverviewReportDTO> GetOverviewReportAsync(ReportFilterDTO filters)
        {
            // The report echoes the filter dates so that the charts and the working-day
            // calculation below use the same bounds as the queries.
            ServerService.Reporting.Reports.Overview.OverviewReportDTO report = new Reporting.Reports.Overview.OverviewReportDTO()
            {
                DateFrom = filters.DateFrom,
                DateTo = filters.DateTo
            };

            // The seven period lists are awaited one after another before the context below is
            // opened. Everything after the database reads is computed in memory from these lists.
            List<ServerService.Reporting.AccountTransactionDTO> txes = await GetAccountTransactionsWithinPeriodAsync(filters.DateFrom, filters.DateTo);
            List<ServerService.Reporting.RegisterTransactionDTO> regtxes = await GetRegisterTransactionsWithinPeriodAsync(filters.DateFrom, filters.DateTo);
            List<ServerService.Reporting.InvoiceLineDTO> invs = await GetInvoicesWithinPeriodAsync(filters.DateFrom, filters.DateTo);
            List<ServerService.Reporting.InvoiceLineDTO> voidedInvoces = await GetVoidedInvoicesWithinPeriodAsync(filters.DateFrom, filters.DateTo);
            List<ServerService.Reporting.InvoicePaymentDTO> payments = await GetCurrentPaymentsWithinPeriodAsync(filters.DateFrom, filters.DateTo);
            List<ServerService.Reporting.InvoicePaymentDTO> voidedPayments = await GetVoidedPaymentsWithinPeriodAsync(filters.DateFrom, filters.DateTo);
            List<ServerService.Reporting.InvoicePaymentDTO> pastPayments = await GetPastInvoicePaymentsWithinPeriodAsync(filters.DateFrom, filters.DateTo);

            // The non-proxy context is disposed when the block ends, so every query against it
            // must finish before the report is returned.
            using (var dbContext = GetDbNonProxyContext())
            {
                // Deleted operators are excluded. Disabled ones are still loaded and can appear in
                // the statistics.
                var operatorsQ = dbContext.UsersOperator
                    .Where(a => !a.IsDeleted)
                    .Select(a => new { a.Id, a.IsDisabled, a.Username });
                var ops = await operatorsQ.ToListAsync();

                // Open shifts with no end time are included as long as they started before DateTo.
                var shiftsQ = dbContext.Shifts
                    .Where(a => (a.EndTime >= filters.DateFrom || a.EndTime == null) && a.Start < filters.DateTo)
                    .Select(a => new { a.Id, a.OperatorId, a.Start, a.EndTime });
                var shifts = await shiftsQ.ToListAsync();

                // Guests are excluded and only members created before DateTo are kept. Members
                // created earlier are later counted as existing, and those inside the range as
                // new.
                var membersQ = dbContext.UsersMember
                    .Where(members => !(members is UserGuest) && members.CreatedTime < filters.DateTo)
                    .Select(members => new { members.Id, members.CreatedTime, members.IsDisabled, GroupName = members.UserGroup.Name });
                var members = await membersQ.ToListAsync();

                // Start is clamped up to DateFrom and a closed end down to DateTo. An open session
                // ends at the current local time. Span is copied from the entity unclipped, so the
                // session totals below use the stored span, not the clamped interval.
                IQueryable<Reporting.UserSessionDetailsDTO> sessionsQ = dbContext.Sessions
                    .Where(sessions => (sessions.EndTime.HasValue && sessions.EndTime >= filters.DateFrom || !sessions.EndTime.HasValue) && sessions.CreatedTime < filters.DateTo)
                    .Select(sessions => new Reporting.UserSessionDetailsDTO()
                    {
                        StartTime = sessions.CreatedTime >= filters.DateFrom ? sessions.CreatedTime : filters.DateFrom,
                        EndTime = sessions.EndTime.HasValue ? (sessions.EndTime < filters.DateTo ? sessions.EndTime : filters.DateTo) : DateTime.Now,
                        Span = sessions.Span,
                        UserId = sessions.UserId,
                        UserIsGuest = sessions.User is UserGuest
                    });
                List<Reporting.UserSessionDetailsDTO> sessions = await sessionsQ.ToListAsync();
                var groupsQ = dbContext.UserGroups.Select(groups => new { groups.Id, groups.Name });
                var groups = await groupsQ.ToListAsync();

                // Member counts and totals include only non-guest sessions. The unique count
                // groups them by UserId, so three sessions by two users gives 3 sessions and 2
                // unique logins.
                int totalMembersSessions = sessions.Where(a => a.UserIsGuest == false).Count();
                double totalMembersLogins = sessions.Where(a => a.UserIsGuest == false).Sum(a => a.Span);
                int uniqueMembersLogins = sessions.Where(a => a.UserIsGuest == false).GroupBy(a => a.UserId).Count();
                int totalGuestsSessions = sessions.Where(a => a.UserIsGuest == true).Count();
                double totalGuestsLogins = sessions.Where(a => a.UserIsGuest == true).Sum(a => a.Span);

                // Account transactions are split by user kind and by the AccountType codes 0 and
                // 1, which the variable names treat as credits and debits.
                decimal creditsSold = txes.Where(a => !a.UserIsGuest && a.AccountType == 0).Sum(a => a.Value);
                decimal debitsSold = txes.Where(a => !a.UserIsGuest && a.AccountType == 1).Sum(a => a.Value);
                decimal invoicesPaid = payments.Where(a => a.AccountType == (int)Gizmo.DAL.AccountType.Member).Sum(a => a.Value);
                decimal pastInvoicesPaid = pastPayments.Where(a => a.AccountType == (int)Gizmo.DAL.AccountType.Member).Sum(a => a.Value);
                // Refunds sum ValueRefunded rather than Value from the voided payments.
                decimal memberRefunds = voidedPayments.Where(a => a.AccountType == (int)Gizmo.DAL.AccountType.Member).Sum(a => (decimal?)a.ValueRefunded) ?? 0;

                // Member revenue adds current and past invoice payments and credits, then
                // subtracts refunds and debits. For example, 100 + 20 + 50 - 10 - 5 = 155.
                decimal totalMembersRevenue = invoicesPaid + pastInvoicesPaid + creditsSold - memberRefunds - debitsSold;
                decimal guestCreditsSold = txes.Where(a => a.UserIsGuest && a.AccountType == 0).Sum(a => a.Value);
                decimal guestDebitsSold = txes.Where(a => a.UserIsGuest && a.AccountType == 1).Sum(a => a.Value);
                decimal guestPaymentsReceived = payments.Where(a => a.AccountType == (int)Gizmo.DAL.AccountType.Guest).Sum(a => a.Value);
                decimal guestPastPaymentsReceived = pastPayments.Where(a => a.AccountType == (int)Gizmo.DAL.AccountType.Guest).Sum(a => a.Value);
                decimal guestRefunds = voidedPayments.Where(a => a.AccountType == (int)Gizmo.DAL.AccountType.Guest).Sum(a => (decimal?)a.ValueRefunded) ?? 0;

                // Guest revenue follows the same formula as members, using the guest-side lists.
                decimal totalGuestsRevenue = guestPaymentsReceived + guestPastPaymentsReceived + guestCreditsSold - guestRefunds - guestDebitsSold;
                // Register transactions are split by sign. Positive values are summed as in,
                // negative values as out.
                decimal totalRegisterTransactionsIn = regtxes.Where(a => a.Value > 0).Sum(a => a.Value);
                decimal totalRegisterTransactionsOut = regtxes.Where(a => a.Value < 0).Sum(a => a.Value);
                decimal totalRegisterTransactions = totalRegisterTransactionsIn - totalRegisterTransactionsOut;

                decimal totalRevenue = totalMembersRevenue + totalGuestsRevenue;

                // Whole days are truncated and then rounded up when there is a remainder. A span
                // of 1.5 days becomes 1 and then 2. A span of exactly 7 days stays 7.
                int totalDays = (int)filters.DateTo.Subtract(filters.DateFrom).TotalDays;
                if (filters.DateTo.Subtract(filters.DateFrom).TotalDays > totalDays) totalDays++;

                // Get Total Hosts
                int totalCapacity = dbContext.Hosts.Where(a => !a.IsDeleted && a.CreatedTime < filters.DateTo || a.IsDeleted && a.ModifiedTime >= filters.DateFrom).Count();
                // Each endpoint adds its MaximumUsers minus one on top of the host count. An
                // endpoint allowing 3 users adds 2 slots.
                int totalExtraSlots = 0;

                // The filter groups as (not deleted and created before DateTo) or (deleted and
                // modified on or after DateFrom), because && binds tighter than ||.
                List<HostEndpoint> endpoints = await dbContext.HostEndpoint.Where(a => !a.IsDeleted && a.CreatedTime < filters.DateTo || a.IsDeleted && a.ModifiedTime >= filters.DateFrom).ToListAsync();
                foreach (HostEndpoint endpoint in endpoints)
                {
                    totalExtraSlots += (endpoint.MaximumUsers - 1);
                }

                int totalSlots = totalCapacity + totalExtraSlots;


                // Ranges of one day or less chart by hour, 2 to 31 days chart by day, and anything
                // longer charts by month.
                ServerService.Reporting.ReportChartPeriodType chartPeriodType = Reporting.ReportChartPeriodType.Hour;
                if (totalDays > 1 && totalDays <= 31) chartPeriodType = Reporting.ReportChartPeriodType.Day;
                if (totalDays > 31 && totalDays <= 366) chartPeriodType = Reporting.ReportChartPeriodType.Month;
                if (totalDays > 366) chartPeriodType = Reporting.ReportChartPeriodType.Month;

                // Load utilization chart
                DayOfWeek firstDayOfWeek = DayOfWeek.Monday;
                // The week starts on Monday unless the setting holds a non-empty value, which
                // DayToWeekDay converts.
                Setting stFirstDayOfWeek = await dbContext.Settings.Where(a => a.Name == "BUSINESS_START_WEEK_DAY").FirstOrDefaultAsync();
                if (stFirstDayOfWeek != null && !string.IsNullOrEmpty(stFirstDayOfWeek.Value))
                {
                    firstDayOfWeek = ReportEngine.Converters.DateConverters.DayToWeekDay(stFirstDayOfWeek.Value);
                }
                // Working-day bounds stay empty strings when their settings are missing or empty.
                // The empty check before the hour-based capacity calculation depends on that.
                string workDayStart = "";
                string workDayEnd = "";
                Setting stStart = await dbContext.Settings.Where(a => a.Name == "BUSINESS_DAY_START").FirstOrDefaultAsync();
                if (stStart != null && !string.IsNullOrEmpty(stStart.Value))
                {
                    workDayStart = stStart.Value;
                }
                Setting stEnd = await dbContext.Settings.Where(a => a.Name == "BUSINESS_DAY_END").FirstOrDefaultAsync();
                if (stEnd != null && !string.IsNullOrEmpty(stEnd.Value))
                {
                    workDayEnd = stEnd.Value;
                }
                // The utilization chart receives the clamped sessions and the slot count. The
                // financial chart receives the raw period lists. Both use the same period type and
                // week start.
                report.UtilizationChart = GetUtilizationChart(report.DateFrom, report.DateTo, sessions, chartPeriodType, firstDayOfWeek, totalSlots, workDayStart, workDayEnd);

                // GetFinancialChart...

                report.FinancialChart = GetFinancialChart(filters.DateFrom, filters.DateTo, txes, regtxes, pastPayments, payments, voidedPayments, chartPeriodType, firstDayOfWeek, workDayStart);

                // Possible utilization defaults to the sum of each chart entry's Maximum. For
                // hourly charts with distinct, non-empty working-day bounds, it is replaced by the
                // working seconds in the range multiplied by totalSlots.
                long totalPossibleUtilization = report.UtilizationChart.Sum(a => a.Maximum);
                if (chartPeriodType == Reporting.ReportChartPeriodType.Hour)
                {
                    if (!string.IsNullOrEmpty(workDayStart) && !string.IsNullOrEmpty(workDayEnd) && workDayStart != workDayEnd)
                    {
                        totalPossibleUtilization = GetWorkingDaySeconds(workDayStart, workDayEnd, report.DateFrom, report.DateTo) * totalSlots;
                    }
                }
                long totalUtilization = report.UtilizationChart.Sum(a => a.Total);

                // Each operator's minutes on shift are clamped to the range. An open shift counts
                // up to DateTo, so a shift starting at 08:00 with no end and a DateTo of 18:00
                // adds 600 minutes.
                foreach (var item in ops)
                {
                    double time = 0;
                    var shifts_by_operator = shifts.Where(a => a.OperatorId == item.Id).ToList();
                    foreach (var shift in shifts_by_operator)
                    {
                        DateTime s = shift.Start;
                        DateTime e = shift.EndTime == null ? filters.DateTo : shift.EndTime.Value;
                        if (s < filters.DateFrom) s = filters.DateFrom;
                        if (e > filters.DateTo) e = filters.DateTo;

                        time += e.Subtract(s).TotalMinutes;

                    }
                    string hours = ReportEngine.Converters.DateConverters.MinutesToHoursString((long)time);
                    // Invoice line quantities are grouped by the AccountType codes 1, 2, 0 and 3,
                    // assigned to minutes, products, time offers and bundles as the variable names
                    // show. Minutes sold is also formatted as an hours string.
                    decimal minutesSold = invs.Where(a => a.OperatorId == item.Id && a.AccountType == 1).Sum(a => a.Quantity);
                    decimal productsSold = invs.Where(a => a.OperatorId == item.Id && a.AccountType == 2).Sum(a => a.Quantity);
                    decimal timeOffersSold = invs.Where(a => a.OperatorId == item.Id && a.AccountType == 0).Sum(a => a.Quantity);
                    decimal bundlesSold = invs.Where(a => a.OperatorId == item.Id && a.AccountType == 3).Sum(a => a.Quantity);
                    string minutesSoldString = ReportEngine.Converters.DateConverters.MinutesToHoursString((long)minutesSold);
                    decimal credits = txes.Where(a => a.OperatorId == item.Id && a.AccountType == 0).Sum(a => a.Value);
                    decimal debits = txes.Where(a => a.OperatorId == item.Id && a.AccountType == 1).Sum(a => a.Value);
                    // Per-operator register total subtracts the negative sum from the positive
                    // sum, which is the same formula as the report-wide total.
                    decimal registerTransactionsbyUser = (regtxes.Where(a => a.OperatorId == item.Id && a.Value > 0).Sum(a => a.Value) - regtxes.Where(a => a.OperatorId == item.Id && a.Value < 0).Sum(a => a.Value));
                    var pays = payments.Where(a => a.OperatorId == item.Id).Sum(a => a.Value);
                    var pastPays = pastPayments.Where(a => a.OperatorId == item.Id).Sum(a => a.Value);
                    // Voids counts distinct invoice ids among this operator's voided lines,
                    // leaving out lines with AccountType 3. An invoice with several voided lines
                    // counts once.
                    int validVoids = voidedInvoces.Where(a => a.OperatorId == item.Id && a.AccountType != 3).Select(a => a.InvoiceId).Distinct().Count();
                    var refunds = voidedPayments.Where(a => a.OperatorId == item.Id).Sum(a => (decimal?)a.ValueRefunded) ?? 0;

                    // Operator revenue uses the member and guest revenue formula and also adds the
                    // operator's register total.
                    var totalRevenues = pays + pastPays + credits - refunds - debits + registerTransactionsbyUser;

                    // An operator is listed only if at least one of shift time, any of the four
                    // sale quantities, or revenue is non-zero.
                    if (time != 0 || minutesSold != 0 || productsSold != 0 || timeOffersSold != 0 || bundlesSold != 0 || totalRevenues != 0)
                        report.OperatorsStatistics.Add(new Reporting.Reports.Overview.OverviewReportOperatorStatisticsDTO()
                        {
                            OperatorId = item.Id,
                            OperatorName = item.Username,
                            HoursWorked = hours,
                            MinutesSold = minutesSold,
                            HoursSold = minutesSoldString,
                            ProductsSold = productsSold,
                            TimeOffersSold = timeOffersSold,
                            BundlesSold = bundlesSold,
                            Voids = validVoids,
                            RegisterTransactionsTotal = registerTransactionsbyUser,
                            Revenue = totalRevenues
                        });
                }

                // Every user group gets a row, including groups whose revenue is zero. The rows
                // use the revenue formula without register transactions, matched by UserGroupId.
                foreach (var item in groups)
                {
                    var credits = txes.Where(a => a.UserGroupId == item.Id && a.AccountType == 0).Sum(a => a.Value);
                    var debits = txes.Where(a => a.UserGroupId == item.Id && a.AccountType == 1).Sum(a => a.Value);
                    var pays = payments.Where(a => a.UserGroupId == item.Id).Sum(a => a.Value);
                    var pastPays = pastPayments.Where(a => a.UserGroupId == item.Id).Sum(a => a.Value);
                    var refunds = voidedPayments.Where(a => a.UserGroupId == item.Id).Sum(a => (decimal?)a.ValueRefunded) ?? 0;

                    var value = pays + pastPays + credits - refunds - debits;
                    report.RevenuePerGroup.Add(new Reporting.NamedDecimalContainerDTO()
                    {
                        Name = item.Name,
                        Value = value

                    });

                }

                // Averages divide revenue by session count, not by distinct users, and fall back
                // to 0 when there are no sessions. For example, 155 over 5 sessions gives 31.
                report.AverageRevenuePerMember = totalMembersSessions == 0 ? 0 : totalMembersRevenue / totalMembersSessions;
                report.AverageRevenuePerGuest = totalGuestsSessions == 0 ? 0 : totalGuestsRevenue / totalGuestsSessions;

                report.UniqueMembersLogins = uniqueMembersLogins;
                if (totalMembersSessions > 0)
                {
                    // The average stored span per session is divided by BILL_CYCLE_SECONDS,
                    // truncated to int, and formatted. When there are no sessions the property is
                    // not set at all.
                    report.AverageMemberUsagePeriodMinutes = ReportEngine.Converters.DateConverters.MinutesToHoursString(totalMembersSessions == 0 ? 0 : (int)(totalMembersLogins / totalMembersSessions / BILL_CYCLE_SECONDS));
                }
                // The guest figure is the number of guest sessions, since guest sessions are not
                // grouped by UserId.
                report.UniqueGuestsLogins = totalGuestsSessions;
                if (totalGuestsSessions > 0)
                {
                    report.AverageGuestUsagePeriodMinutes = ReportEngine.Converters.DateConverters.MinutesToHoursString(totalGuestsSessions == 0 ? 0 : (int)(totalGuestsLogins / totalGuestsSessions / BILL_CYCLE_SECONDS));
                }

                report.MemberCounters = new Reporting.MemberCountersDTO();
                // New members are those created inside the range. TotalMembers counts every loaded
                // member, all created before DateTo. BannedMembers counts disabled ones.
                report.MemberCounters.NewMembers = members.Where(a => a.CreatedTime >= filters.DateFrom && a.CreatedTime < filters.DateTo).Count();
                report.MemberCounters.TotalMembers = members.Count();
                report.MemberCounters.BannedMembers = members.Where(a => a.IsDisabled == true).Count();

                // Utilization is a percentage of possible utilization, or 0 when nothing was
                // possible. For example, 3600 used out of 14400 gives 25.
                report.AverageUtilizationPercentage = totalPossibleUtilization == 0 ? 0 : (decimal)(((double)totalUtilization / (double)totalPossibleUtilization) * 100.0);

                report.TotalPayInOut = totalRegisterTransactions;
                report.TotalRevenue = totalRevenue;

                return report;
            }

        }
    }

}
