/*
 * Builds a per-user activity report for a date range. It first resolves the member by id or
 * username prefix and writes the id back into the filter, because every later query filters on
 * filters.UserId. Then it loads the profile, the sessions clipped to the range, the deposits and
 * qualifying refunds, the invoice lines split by line type and the asset checkouts. The charts
 * come from two passes: daily totals are computed first, and then averaged into daily or monthly
 * chart periods.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;

using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;

using ServerService.Reporting;
using ServerService.Reporting.Reports.Users;

using SharedLib;

namespace ServerService
{
    public partial class Service
	{
        #region IReportsService

        /// <summary>
        /// Mutates filters.UserId and throws EntityNotFoundException when no member matches. If the
        /// member exists but has no joined Users row, it returns a report with only DateFrom and
        /// DateTo set.
        /// </summary>
        public async Task<UserReportDTO> GetUserReport(UserReportFilterDTO filters)
        {
            UserReportDTO report = new UserReportDTO();
            report.DateFrom = filters.DateFrom;
            report.DateTo = filters.DateTo;

            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                UserMember member = null;

                // An explicit id takes precedence; the username search runs only when no id is
                // given.
                if (filters.UserId != null)
                {
                    member = await cx.UsersMember.FirstOrDefaultAsync(a => a.Id == filters.UserId.Value);
                }
                if (filters.UserId == null && !string.IsNullOrEmpty(filters.UserName))
                {
                    // Prefix match that takes the first row found, so "jo" may resolve to any
                    // member whose username starts with "jo".
                    member = await cx.UsersMember.FirstOrDefaultAsync(a => a.Username.StartsWith(filters.UserName));
                }
                if (member != null)
                {
                    filters.UserId = member.Id;
                }
                else
                {
                    // When the lookup was by name, the exception carries id 0 because UserId is
                    // still null here.
                    throw new EntityNotFoundException(filters.UserId ?? 0, typeof(UserMember));
                }

                // Inner join of Users and UsersMember on the shared id, so a member without a
                // Users row yields null below.
                var qUser = from u in cx.Users
                            join m in cx.UsersMember on u.Id equals m.Id
                            where u.Id == filters.UserId
                            select new
                            {
                                u.Id,
                                UserName = m.Username,
                                u.FirstName,
                                u.LastName,
                                u.BirthDate,
                                Registered = u.CreatedTime,
                                GroupId = m.UserGroupId,
                                GroupName = m.UserGroup.Name,
                                u.Country,
                                u.City,
                                u.Address,
                                m.Email,
                                u.Phone,
                                u.MobilePhone,
                                u.PostCode,
                                u.Sex,
                                Photo = u.UserPicture
                            };

                var user = await qUser.FirstOrDefaultAsync();
                if (user == null)
                    return report;

                // Picks sessions that overlap the range (end at or after DateFrom, start before
                // DateTo) and clips both ends to the range. A session from 22:00 to 02:00 with
                // DateFrom at midnight is kept as 00:00 to 02:00.
                List<ServerService.Reporting.UserSessionDTO> query1 =
                     await cx.Sessions.Where(session => session.EndTime >= report.DateFrom &&
                                        session.CreatedTime < report.DateTo &&
                                        session.UserId == filters.UserId).Select(session => new UserSessionDTO()
                                        {
                                            Id = session.Id,
                                            StartTime = session.CreatedTime < filters.DateFrom ? filters.DateFrom : session.CreatedTime,
                                            EndTime = session.EndTime > filters.DateTo ? filters.DateTo : session.EndTime
                                        }).ToListAsync();

                // Logins counts overlapping sessions, including those that began before DateFrom.
                report.Logins = query1.Count;
                // Sums the clipped durations in seconds, divides by BILL_CYCLE_SECONDS and
                // truncates to a whole number before formatting. The converter treats that number
                // as minutes.
                report.LoginTime = ReportEngine.Converters.DateConverters.MinutesToHoursString((long)(query1.Sum(item => item.EndTime.Value.Subtract(item.StartTime.Value).TotalSeconds) / BILL_CYCLE_SECONDS));
                // Only non-voided deposit transactions created inside the range are loaded; In and
                // Out amounts are split below.
                var query2 =
                    await cx.DepositTransactions.Where(dp => dp.IsVoided == false &&
                                       dp.CreatedTime >= report.DateFrom && dp.CreatedTime < report.DateTo &&
                                       dp.UserId == filters.UserId).Select(dp => new
                                       {
                                           dp.Type,
                                           dp.Amount
                                       }).ToListAsync();

                // Refunds created in the range on this user's payments, limited to refund method
                // -3 where the original payment used a different method. These amounts count as
                // deposits below.
                List<Gizmo.DAL.Entities.Refund> query = await cx.Refunds.Join(cx.Payments, refund => refund.PaymentId, payment => payment.Id, (refund, payment) => new
                {
                    refund,
                    payment
                }).Where(pair => pair.refund.CreatedTime >= report.DateFrom &&
                                 pair.refund.CreatedTime < report.DateTo &&
                                 pair.payment.UserId == filters.UserId &&
                                 pair.refund.RefundMethodId == -3 &&
                                 pair.payment.PaymentMethodId != -3).Select(pair => pair.refund).ToListAsync();

                // Deposits are In transactions plus the refunds above; Withdrawals are Out
                // transactions only.
                report.Deposits = query2.Where(a => a.Type == DepositTransactionType.In).Sum(a => a.Amount)
                        + query.Sum(a => a.Amount);
                report.Withdrawals = query2.Where(a => a.Type == DepositTransactionType.Out).Sum(a => a.Amount);

                // Loads lines of non-voided invoices created in the range, with one flag per line
                // subtype found through runtime type checks. IsBundle uses a subquery that is true
                // when the line's product is a ProductBundle. The invoice's CreatedTime is kept
                // for the daily bucketing further down.
                var qSessionTimes = await cx.InvoiceLines.Join(cx.Invoices, invoiceLine => invoiceLine.InvoiceId, invoice => invoice.Id, (invoiceLine, invoice) => new
                {
                    invoice,
                    invoiceLine
                }).Where(pair => pair.invoice.CreatedTime >= report.DateFrom &&
                                 pair.invoice.CreatedTime < report.DateTo &&
                                 pair.invoice.IsVoided == false &&
                                 pair.invoiceLine.UserId == filters.UserId).Select(pair => new
                                 {
                                     pair.invoice.CreatedTime,
                                     InvoiceLineId = pair.invoiceLine.Id,
                                     IsTimeOffer = pair.invoiceLine is InvoiceLineTime,
                                     IsFixedTime = pair.invoiceLine is InvoiceLineTimeFixed,
                                     IsSession = pair.invoiceLine is InvoiceLineSession,
                                     IsProduct = pair.invoiceLine is InvoiceLineProduct,
                                     IsBundle = cx.InvoiceLineProduct.Where(a => a.Id == pair.invoiceLine.Id && a.Product is ProductBundle).Count() > 0 ? true : false,
                                     IsInBundle = cx.InvoiceLinesExtended.Where(a => a.Id == pair.invoiceLine.Id && a.BundleLineId != null).Count() > 0 ? true : false,
                                     Value = pair.invoiceLine.Total,
                                     pair.invoiceLine.PointsTotal,
                                     pair.invoiceLine.PointsAward,
                                     pair.invoice.Outstanding
                                 }).ToListAsync();


                // Each total sums Value over lines of a single subtype; a line of any other
                // subtype adds to none of these four.
                report.FixedTime = qSessionTimes.Where(a => a.IsFixedTime == true).Sum(a => a.Value);
                report.Sessions = qSessionTimes.Where(a => a.IsSession == true).Sum(a => a.Value);
                report.TimeProducts = qSessionTimes.Where(a => a.IsTimeOffer == true).Sum(a => a.Value);
                report.Products = qSessionTimes.Where(a => a.IsProduct == true).Sum(a => a.Value);
                // Award points count only from invoices with no outstanding amount, so a partly
                // paid invoice awards nothing yet.
                report.PointsEarned = qSessionTimes.Where(item => item.Outstanding == 0)
                                                       .Sum(item => (int)item.PointsAward);
                // Redeemed points are summed over every line, regardless of outstanding balance.
                report.Redeemed = qSessionTimes.Sum(item => item.PointsTotal);
                // Bundle lines are left out of money spent.
                report.MoneySpend = qSessionTimes.Where(item => item.IsBundle == false)
                                                       .Sum(item => (decimal)item.Value);
                // Synchronous Count that runs at once against the database, counting asset
                // transactions in the range.
                report.CheckOutItems = cx.AssetTransactions.Where(a => a.UserId == filters.UserId && a.CreatedTime >= report.DateFrom && a.CreatedTime < report.DateTo).Count();

                // Photo is the user's picture entity; the report gets its Picture bytes only when
                // one exists.
                if (user.Photo != null)
                {
                    report.Photo = user.Photo.Picture;
                }

                report.User = new UserDTO()
                {
                    Id = user.Id,
                    UserName = user.UserName,
                    FirstName = user.FirstName,
                    LastName = user.LastName,
                    BirthDate = user.BirthDate,
                    Registered = user.Registered,
                    GroupId = user.GroupId,
                    GroupName = user.GroupName,
                    Country = user.Country,
                    City = user.City,
                    Address = user.Address,
                    Email = user.Email,
                    Phone = user.Phone,
                    MobilePhone = user.MobilePhone,
                    PostCode = user.PostCode,
                    Sex = user.Sex
                };

                // Monday is the default week start; a non-empty BUSINESS_START_WEEK_DAY setting
                // replaces it and is passed to GetChartPeriods.
                DayOfWeek startOfWeek = DayOfWeek.Monday;
                Setting setting = await cx.Settings.Where(a => a.Name == "BUSINESS_START_WEEK_DAY").FirstOrDefaultAsync();

                if (setting != null)
                {
                    if (!String.IsNullOrEmpty(setting.Value))
                        startOfWeek = ReportEngine.Converters.DateConverters.DayToWeekDay(setting.Value);
                }


                // First pass, one entry per day of the range. Each entry holds that day's session
                // duration in billing-cycle units and its invoice value. Days with no activity
                // still get a zero entry, which lowers the averages computed in the second pass.
                List<ChartRecordPeriodDTO> hoursPeriods = GetChartPeriods(filters.DateFrom,
                                                                         filters.DateTo,
                                                                         ReportChartPeriodType.Daily, startOfWeek, null);
                List<UserSessionDTO> hoursSessions = new List<UserSessionDTO>();
                List<InvoiceLineDTO> hoursInvoiceLines = new List<InvoiceLineDTO>();

                foreach (ChartRecordPeriodDTO period in hoursPeriods)
                {
                    UserSessionDTO session = new UserSessionDTO();
                    session.StartTime = period.From;
                    // Sessions are bucketed by their clipped start, so a session running past
                    // midnight counts wholly to the day it started.
                    session.TotalMinutes = (decimal)(query1.Where(a =>
                                               a.StartTime >= period.From &&
                                               a.StartTime < period.To).Sum(a => a.EndTime.Value.Subtract(a.StartTime.Value).TotalSeconds) / BILL_CYCLE_SECONDS);
                    hoursSessions.Add(session);

                    InvoiceLineDTO il = new InvoiceLineDTO();
                    il.CreatedTime = period.From;
                    il.Value = qSessionTimes.Where(a => a.CreatedTime >= period.From && a.CreatedTime < period.To).Sum(a => a.Value);
                    hoursInvoiceLines.Add(il);

                }

                ReportChartPeriodType chartType = ReportChartPeriodType.Daily;
                // Rounds partial days up: a span of 10.5 days truncates to 10 and then becomes 11.
                int numberOfDays = (int)filters.DateTo.Subtract(filters.DateFrom).TotalDays;
                if (filters.DateTo.Subtract(filters.DateFrom).TotalDays > numberOfDays)
                {
                    numberOfDays += 1;
                }

                // Any span over 31 days uses monthly chart periods; 31 days or fewer stays daily.
                if ((numberOfDays > 31) && (numberOfDays <= 366))
                {
                    chartType = ReportChartPeriodType.Monthly;
                }
                if (numberOfDays > 366)
                {
                    chartType = ReportChartPeriodType.Monthly;
                }

                // Second pass, aggregating the daily entries into the chosen chart periods.
                List<ChartRecordPeriodDTO> periods = GetChartPeriods(filters.DateFrom, filters.DateTo,
                        chartType, startOfWeek, null);

                foreach (ChartRecordPeriodDTO period in periods)
                {
                    // Each chart value is the mean of the daily entries that start inside the
                    // period. A 30-day month with 600 session units gives 20. With daily periods
                    // each bucket holds one entry, so the value is that day's total.
                    List<UserSessionDTO> sessionInPeriod = hoursSessions.Where(a =>
                                              a.StartTime >= period.From &&
                                              a.StartTime < period.To).ToList();
                    ChartRecordDTO sessionTimeRecord = new ChartRecordDTO();
                    sessionTimeRecord.Name = period.Name;
                    // The Count check avoids dividing by zero for a period that holds no daily
                    // entries.
                    sessionTimeRecord.Value = sessionInPeriod.Count == 0 ? 0 : (sessionInPeriod.Sum(a => a.TotalMinutes) / sessionInPeriod.Count);
                    report.SessionTimeChartRecords.Add(sessionTimeRecord);

                    List<InvoiceLineDTO> invoiceLineInPeriod = hoursInvoiceLines.Where(a =>
                                              a.CreatedTime >= period.From &&
                                              a.CreatedTime < period.To).ToList();
                    ChartRecordDTO invoiceRecord = new ChartRecordDTO();
                    invoiceRecord.Name = period.Name;
                    // The invoice chart averages daily invoice value in the same way.
                    invoiceRecord.Value = invoiceLineInPeriod.Count == 0 ? 0 : (invoiceLineInPeriod.Sum(a => a.Value) / invoiceLineInPeriod.Count);
                    report.InvoicesChartRecords.Add(invoiceRecord);
                }
            }

            // Also reached when the user row is missing, with the fields computed after that point
            // left unset.
            return report;


        }

        #endregion
    }
}
