/*
 * Builds the top users report for one period. It loads non-deleted members, and when a positive
 * top count is requested it also pulls sessions, invoice payments, voided payments and
 * payment-less invoices from the database. It then ranks users per user group in memory. Sessions
 * give two rankings per group: total minutes and longest session. Payment rows are reshaped into
 * InvoiceDTO lists for money spent, points earned and points spent, and each list is ranked per
 * group the same way. Every ranking uses the N-th user's score as a cutoff and only adds groups
 * that have at least one scored user; member counters are filled in last, whatever the top count.
 */
namespace ServerService
{
    using System;
    using System.Collections.Generic;
    using Microsoft.EntityFrameworkCore;
    using System.Linq;
    using System.Threading.Tasks;
    using Gizmo.Server.Services;
    using Gizmo.Server.Services.Repositories;
    using Gizmo.DAL;
    using Gizmo.DAL.Contexts;
    using Gizmo.DAL.Entities;
    using Microsoft.Extensions.Hosting;
    using ReportEngine.Converters;
    using ServerService.Reporting;
    using ServerService.Reporting.Reports.Users;

    public partial class Service : IApplicationExecutablesRepository, IProductsRepository,IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService ,ISettingsService,IDBRepository,IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
	{
        /// <summary>
        /// Filter dates form a half-open range: rows count from DateFrom inclusive up to DateTo
        /// exclusive. Sessions are the exception and count when they overlap the range at all. A
        /// TopUsersNumber of zero or less skips every ranking, so only the dates and member
        /// counters are returned.
        /// </summary>
        public async Task<TopUsersReportDTO> GetTopUsersReportAsync(TopUsersReportFilterDTO filters)
        {
            // Echoes the filter back, so the result carries its own period and top count alongside
            // the rankings added below.
            var report = new TopUsersReportDTO()
            {
                DateFrom = filters.DateFrom,
                DateTo = filters.DateTo,
                TopUsersNumber = filters.TopUsersNumber
            };

            // One non-proxy context serves every query below and is disposed once the report is
            // filled; all ranking work runs on lists already loaded from it.
            using (var cx = GetDbNonProxyContext())
            {
                // Members who are not deleted and were created before DateTo are loaded whatever
                // the top count, because the member counters at the end always need them.
                var memberList = await cx.UsersMember
                    .Where(members => !members.IsDeleted && members.CreatedTime < filters.DateTo)
                    .Select(members => new
                    {
                        members.Id,
                        members.CreatedTime,
                        members.IsDisabled,
                        GroupName = members.UserGroup.Name
                    }).ToListAsync();

                if (filters.TopUsersNumber > 0)
                {
                    // Clips each overlapping session to the period, so a session from 9:30 to
                    // 10:45 in a 10:00–12:00 report counts as 10:00 to 10:45, or 45 minutes. Guest
                    // sessions are kept here with a flag and dropped from the group rankings
                    // below.
                    var sessionList = await cx.Sessions
                        .Where(sessions => sessions.EndTime >= report.DateFrom && sessions.CreatedTime < report.DateTo)
                        .Select(sessions => new
                        {
                            sessions.Id,
                            StartTime = sessions.CreatedTime < filters.DateFrom ? filters.DateFrom : sessions.CreatedTime,
                            EndTime = sessions.EndTime > filters.DateTo ? filters.DateTo : sessions.EndTime,
                            sessions.UserId,
                            UserName = sessions.User.Username,
                            sessions.User.UserGroupId,
                            UserIsGuest = sessions.User is UserGuest
                        }).ToListAsync();

                    // All groups are loaded once so each ranked group's name can be looked up in
                    // memory.
                    var userGroups = cx.UserGroups.Select(groups => groups).ToList();

                    // Only groups of non-guest users with a session in the period get session
                    // rankings.
                    var sessionGroupIds = sessionList.Where(a => !a.UserIsGuest).Select(a => a.UserGroupId).Distinct().ToArray();
                    foreach (var group in sessionGroupIds)
                    {
                        var totalSessionGroup = new TopUsersReportUserGroupDTO();
                        totalSessionGroup.UserGroupName = userGroups.Where(a => a.Id == group).Select(a => a.Name).FirstOrDefault();
                        // Per user in the group, Score sums clipped session minutes as a decimal.
                        // ScoreText instead casts each session to whole minutes before summing, so
                        // sessions of 30.5 and 29.7 minutes give a Score of 60.2 and a ScoreText
                        // built from 59.
                        var totalSessions = sessionList
                            .Where(a => !a.UserIsGuest && a.UserGroupId == group)
                            .GroupBy(g => new { g.UserId, g.UserName })
                            .Select(n => new TopUserInfoDTO()
                            {
                                Id = n.Key.UserId,
                                Name = n.Key.UserName,
                                Score = n.Sum(item => (decimal)item.EndTime.Value.Subtract(item.StartTime.Value).TotalMinutes),
                                ScoreText = DateConverters.MinutesToHoursString(n.Sum(item => (long)item.EndTime.Value.Subtract(item.StartTime.Value).TotalMinutes))
                            }).ToList();
                        // Finds the cutoff score: after sorting descending and taking
                        // TopUsersNumber entries, the last one is the lowest score that still
                        // makes the list. It is null when the group has no users, and then the
                        // group is not added.
                        var lastTotalSession = totalSessions.OrderByDescending(a => a.Score).Take(filters.TopUsersNumber).LastOrDefault();
                        if (lastTotalSession != null)
                        {
                            // Keeps users at or above the cutoff in score order and caps the list
                            // at TopUsersNumber. With a top count of 3 and scores 120, 90, 90, 90,
                            // the cutoff is 90, four users pass the filter and the first three are
                            // kept.
                            totalSessionGroup.TopUsers = totalSessions.Where(a => a.Score >= lastTotalSession.Score).OrderByDescending(a => a.Score).Take(filters.TopUsersNumber).ToList();
                            report.TopSessions.Add(totalSessionGroup);
                        }

                        // Second ranking for the same group, scored by each user's single longest
                        // clipped session instead of the sum of sessions.
                        var longestSessionGroup = new TopUsersReportUserGroupDTO();
                        longestSessionGroup.UserGroupName = userGroups.Where(a => a.Id == group).Select(a => a.Name).FirstOrDefault();
                        var longestSessions = sessionList
                            .Where(a => !a.UserIsGuest && a.UserGroupId == group)
                            .GroupBy(g => new { g.UserId, g.UserName })
                            .Select(n => new TopUserInfoDTO()
                            {
                                Id = n.Key.UserId,
                                Name = n.Key.UserName,
                                Score = n.Max(item => (decimal)item.EndTime.Value.Subtract(item.StartTime.Value).TotalMinutes),
                                ScoreText = DateConverters.MinutesToHoursString(n.Max(item => (long)item.EndTime.Value.Subtract(item.StartTime.Value).TotalMinutes))
                            }).ToList();
                        // Same cutoff and capping as the total-time ranking, applied to
                        // longest-session scores.
                        var lastLongestSession = longestSessions.OrderByDescending(a => a.Score).Take(filters.TopUsersNumber).LastOrDefault();
                        if (lastLongestSession != null)
                        {
                            longestSessionGroup.TopUsers = longestSessions.Where(a => a.Score >= lastLongestSession.Score).OrderByDescending(a => a.Score).Take(filters.TopUsersNumber).ToList();
                            report.TopSessionDuration.Add(longestSessionGroup);
                        }
                    }

                    // Non-guest invoice payments made in the period, carrying enough invoice data
                    // to feed both money spent and points earned. PointsAward sums the invoice
                    // lines, so it repeats on every payment of the same invoice.
                    // HasPaymentsAfterPeriod marks invoices that also got a payment at or after
                    // DateTo.
                    var invoicePayments = await cx.InvoicePayments
                        .Where(invoicePayment => invoicePayment.CreatedTime >= filters.DateFrom && invoicePayment.CreatedTime < filters.DateTo && !(invoicePayment.User is UserGuest))
                        .Select(invoicePayment => new
                        {
                            invoicePayment.InvoiceId,
                            invoicePayment.Amount,
                            invoicePayment.Invoice.IsVoided,
                            invoicePayment.RefundStatus,
                            invoicePayment.Payment.PaymentMethodId,
                            invoicePayment.UserId,
                            UserName = invoicePayment.User.Username,
                            invoicePayment.User.UserGroupId,
                            PointsAward = invoicePayment.Invoice.InvoiceLines.Sum(a => a.PointsAward),
                            invoicePayment.Invoice.Outstanding,
                            HasPaymentsAfterPeriod = invoicePayment.Invoice.InvoicePayments.Where(a => a.CreatedTime >= filters.DateTo).Count() > 0
                        }).ToListAsync();

                    // Payments on voided invoices whose void falls in the period, joined on
                    // invoice id, so a payment yields one row per matching void row.
                    // RefundMethodId takes the first refund recorded for the payment's PaymentId.
                    var voidedPayments = await (from invoicePayment in cx.InvoicePayments
                                                join invoiceVoids in cx.InvoiceVoids on invoicePayment.InvoiceId equals invoiceVoids.InvoiceId
                                                where invoicePayment.Invoice.IsVoided
                                                    && invoiceVoids.CreatedTime >= filters.DateFrom
                                                    && invoiceVoids.CreatedTime < filters.DateTo
                                                    && !(invoicePayment.User is UserGuest)
                                                select new
                                                {
                                                    invoicePayment.InvoiceId,
                                                    invoicePayment.UserId,
                                                    UserName = invoicePayment.User.Username,
                                                    invoicePayment.User.UserGroupId,
                                                    PointsAward = invoicePayment.Invoice.InvoiceLines.Sum(a => a.PointsAward),
                                                    invoicePayment.Invoice.Outstanding,
                                                    invoicePayment.RefundedAmount,
                                                    invoicePayment.RefundStatus,
                                                    RefundMethodId = cx.Refunds.Where(a => a.PaymentId == invoicePayment.PaymentId).Select(a => a.RefundMethodId).FirstOrDefault(),
                                                    invoicePayment.Payment.PaymentMethodId
                                                }).ToListAsync();

                    // Money spent counts payments whose method id is neither 0 nor -4, each at its
                    // full amount.
                    var payments = invoicePayments
                        .Where(a => a.PaymentMethodId != 0 && a.PaymentMethodId != -4)
                        .Select(a => new InvoiceDTO() { InvoiceId = a.InvoiceId, UserId = a.UserId, UserName = a.UserName, UserGroupId = a.UserGroupId, Value = a.Amount })
                        .ToList();
                    // Refunds from voided payments with refund method id -1, -2 or above zero are
                    // negated, so a refunded 15 lowers that user's spend by 15. Rows with any
                    // other refund method id, including those where no refund was found, are left
                    // out.
                    var refunds = voidedPayments
                        .Where(a => a.RefundMethodId == -1 || a.RefundMethodId == -2 || a.RefundMethodId > 0)
                        .Select(a => new InvoiceDTO() { InvoiceId = a.InvoiceId, UserId = a.UserId, UserName = a.UserName, UserGroupId = a.UserGroupId, Value = a.RefundedAmount * -1 })
                        .ToList();
                    // Payments and negated refunds are combined into one list, which is later
                    // summed per user within each group.
                    var spendings = payments.Union(refunds).ToList();

                    // Points from paid invoices: invoices with a payment at or after DateTo are
                    // dropped. Grouping by invoice and user collapses several payments on one
                    // invoice into one entry, and Max is used because every row of that invoice
                    // carries the same points sum.
                    var pointsAwarded = invoicePayments
                        .Where(a => !a.HasPaymentsAfterPeriod)
                        .GroupBy(g => new { g.InvoiceId, g.UserId, g.UserName, g.UserGroupId })
                        .Select(n => new InvoiceDTO()
                        {
                            InvoiceId = n.Key.InvoiceId,
                            UserId = n.Key.UserId,
                            UserName = n.Key.UserName,
                            UserGroupId = n.Key.UserGroupId,
                            PointsAward = n.Max(item => item.PointsAward),
                            Outstanding = n.Max(item => item.Outstanding)
                        }).ToList();

                    // Adds invoices created in the period with nothing outstanding, no payments at
                    // all and no void before DateTo, so their points count even though no payment
                    // row exists for them.
                    var unpaidInvoices = await cx.Invoices
                        .Where(invoice => invoice.CreatedTime >= filters.DateFrom
                            && invoice.CreatedTime < filters.DateTo
                            && !(invoice.User is UserGuest)
                            && invoice.Outstanding == 0
                            && invoice.Voids.Where(a => a.CreatedTime < filters.DateTo).Count() == 0
                            && invoice.InvoicePayments.Count() == 0)
                        .Select(invoice => new InvoiceDTO()
                        {
                            InvoiceId = invoice.Id,
                            UserId = invoice.UserId,
                            UserName = invoice.User.Username,
                            UserGroupId = invoice.User.UserGroupId,
                            PointsAward = invoice.InvoiceLines.Sum(a => a.PointsAward)
                        }).ToListAsync();

                    // Voided invoices with nothing outstanding give back their points as a
                    // negative entry.
                    var voidedPoints = voidedPayments
                        .Where(a => a.Outstanding == 0)
                        .Select(a => new InvoiceDTO() { InvoiceId = a.InvoiceId, UserId = a.UserId, UserName = a.UserName, UserGroupId = a.UserGroupId, PointsAward = a.PointsAward * -1 })
                        .ToList();
                    // Earned points combine paid-invoice awards, payment-less invoices and voided
                    // negations. The per-group ranking below only counts entries whose Outstanding
                    // is zero.
                    var pointsEarned = pointsAwarded.Union(unpaidInvoices).Union(voidedPoints).ToList();

                    // Payments with method id -4 count toward points spent rather than money
                    // spent, with Amount used as PointsValue.
                    var pointsPayments = invoicePayments
                        .Where(a => a.PaymentMethodId == -4)
                        .Select(a => new InvoiceDTO() { InvoiceId = a.InvoiceId, UserId = a.UserId, UserName = a.UserName, UserGroupId = a.UserGroupId, PointsValue = a.Amount });
                    // Voided payments with method id -4 subtract their refunded amount from points
                    // spent, whatever their refund method id.
                    var pointsRefunds = voidedPayments
                        .Where(a => a.PaymentMethodId == -4)
                        .Select(a => new InvoiceDTO() { InvoiceId = a.InvoiceId, UserId = a.UserId, UserName = a.UserName, UserGroupId = a.UserGroupId, PointsValue = a.RefundedAmount * -1 });
                    var pointsSpent = pointsPayments.Union(pointsRefunds).ToList();

                    // Group ids are gathered from all three lists, so a group gets the money and
                    // points rankings if any list has a user in it. Distinct in the loop removes
                    // repeats.
                    var userGroupIds = spendings.Select(a => a.UserGroupId).ToList();
                    userGroupIds.AddRange(pointsEarned.Select(a => a.UserGroupId).ToList());
                    userGroupIds.AddRange(pointsSpent.Select(a => a.UserGroupId).ToList());

                    foreach (var group in userGroupIds.Distinct())
                    {
                        var spenderGroup = new TopUsersReportUserGroupDTO()
                        {
                            UserGroupName = userGroups.Where(a => a.Id == group).Select(a => a.Name).FirstOrDefault()
                        };
                        // Score is the net of payments and negated refunds. A user whose refunds
                        // exceed their payments in the period therefore scores below zero and can
                        // still be listed when the group has fewer than TopUsersNumber users.
                        var spenders = spendings
                            .Where(a => a.UserGroupId == group)
                            .GroupBy(g => new { UserId = g.UserId.Value, g.UserName })
                            .Select(n => new TopUserInfoDTO()
                            {
                                Id = n.Key.UserId,
                                Name = n.Key.UserName,
                                Score = n.Sum(item => item.Value)
                            }).ToList();
                        // Same cutoff rule as the session rankings: the lowest score among the
                        // first TopUsersNumber entries.
                        var lastSpender = spenders.OrderByDescending(a => a.Score).Take(filters.TopUsersNumber).LastOrDefault();
                        if (lastSpender != null)
                        {
                            spenderGroup.TopUsers = spenders.Where(a => a.Score >= lastSpender.Score).OrderByDescending(a => a.Score).Take(filters.TopUsersNumber).ToList();
                            report.TopSpenders.Add(spenderGroup);
                        }

                        var pointEarnerGroup = new TopUsersReportUserGroupDTO();
                        pointEarnerGroup.UserGroupName = userGroups.Where(a => a.Id == group).Select(a => a.Name).FirstOrDefault();
                        // Earner score sums PointsAward, and the negated voided awards pull totals
                        // down.
                        var pointEarners = pointsEarned
                            .Where(a => a.UserGroupId == group && a.Outstanding == 0)
                            .GroupBy(g => new { g.UserId, g.UserName })
                            .Select(n => new TopUserInfoDTO()
                            {
                                Id = n.Key.UserId.Value,
                                Name = n.Key.UserName,
                                Score = n.Sum(item => item.PointsAward)
                            }).ToList();
                        var lastPointEarner = pointEarners.OrderByDescending(a => a.Score).Take(filters.TopUsersNumber).LastOrDefault();
                        if (lastPointEarner != null)
                        {
                            // Every earner at or above the cutoff is kept, so ties at the N-th
                            // score can list more than TopUsersNumber users. With a top count of 2
                            // and scores 50, 30, 30, three users are listed.
                            pointEarnerGroup.TopUsers = pointEarners.Where(a => a.Score >= lastPointEarner.Score).OrderByDescending(a => a.Score).ToList();
                            report.TopPointEarners.Add(pointEarnerGroup);
                        }

                        var pointSpenderGroup = new TopUsersReportUserGroupDTO();
                        pointSpenderGroup.UserGroupName = userGroups.Where(a => a.Id == group).Select(a => a.Name).FirstOrDefault();
                        // Point spender score sums PointsValue from -4 payments, minus their
                        // refunded amounts.
                        var pointSpenders = pointsSpent
                            .Where(a => a.UserGroupId == group)
                            .GroupBy(g => new { UserId = g.UserId.Value, g.UserName })
                            .Select(n => new TopUserInfoDTO()
                            {
                                Id = n.Key.UserId,
                                Name = n.Key.UserName,
                                Score = n.Sum(item => item.PointsValue)
                            }).ToList();
                        var lastPointSpender = pointSpenders.OrderByDescending(a => a.Score).Take(filters.TopUsersNumber).LastOrDefault();
                        if (lastPointSpender != null)
                        {
                            // As with earners, every spender who ties the cutoff score is listed.
                            pointSpenderGroup.TopUsers = pointSpenders.Where(a => a.Score >= lastPointSpender.Score).OrderByDescending(a => a.Score).ToList();
                            report.TopPointSpenders.Add(pointSpenderGroup);
                        }
                    }
                }

                // Counters run whether or not rankings were built. NewMembers counts members
                // created from DateFrom on, TotalMembers counts every non-deleted member created
                // before DateTo, and BannedMembers counts the disabled ones among them.
                report.MemberCounters = new MemberCountersDTO();
                report.MemberCounters.NewMembers = memberList.Count(a => a.CreatedTime >= filters.DateFrom);
                report.MemberCounters.TotalMembers = memberList.Count;
                report.MemberCounters.BannedMembers = memberList.Count(a => a.IsDisabled);
            }

            return report;
        }
	}
}
