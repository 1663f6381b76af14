/*
 * Builds two per-shift reports, a shift log and a top-users list, from the shifts that GetShifts
 * loads for a filter. Each method opens one database context and fetches the shifts. A local
 * addItem lambda turns each shift into a report row, looking up user and point-of-sale names row
 * by row and reading JSON extra data saved at login. The top-users report also loads refunds,
 * direct sales, invoice revenues and prepaid card sales once, then attaches each to the row whose
 * ShiftId it matches. In both reports, rows from data.ActiveShifts come first, and only when no
 * narrowing filter is set; rows from data.Shifts follow.
 */
using System.Text.Json;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using SharedLib;
using static ServerService.Reporting.ProductsReportFilterDTO;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, 
        IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService,
        IConfigurableService, IUserService, IReportsService, IBackupService, ISettingsService
        , IGizmoDbContextProvider, IDBRepository, IGizmoDbContextProviderConcrete, global::Gizmo.Server.Services.Repositories.IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Returns one ShiftLogData per shift, with names, credit and prepaid sales totals, and the
        /// client count and pricing justification taken from the shift's login extra data.
        /// </summary>
        private async Task<Reporting.Reports.Shifts.ShiftsLogReportDTO> GetShiftsLogReport(Reporting.Reports.Shifts.ShiftsLogReportFilterDTO filters)
        {
            // The lambdas below query this context synchronously and all run before the method
            // returns, so the context is still open for them; it is disposed when the method
            // exits.
            using var context = dbContextProvider.CreateDBContext();
            var data = await GetShifts(context, filters);

            var result = new Reporting.Reports.Shifts.ShiftsLogReportDTO()
            {
                TimeRange = data.TimeRange,
                ShiftsLog = new()
            };

            // The caller passes the same context opened above; each call appends one row to
            // result.ShiftsLog.
            var addItem = (GizmoDbContext context, UserShift shiftItem) =>
            {                
                // The amount is cast to decimal? before Sum so that a shift with no matching
                // transactions gives null, then 0, instead of failing in the translated query; for
                // example, a shift with only prepaid transactions gets CreditSales 0.
                var item = new Reporting.Reports.Shifts.ShiftLogData(shiftItem)
                {
                    User = new() { Id = shiftItem.LoginUserId, Name = context.Users.FirstOrDefault(a => a.Id == shiftItem.LoginUserId)?.Name },
                    Pos = new() { Id = shiftItem.LoginPosId, Name = context.Poses.FirstOrDefault(a => a.Id == shiftItem.LoginPosId)?.Name },
                    CreditSales = context.UserShiftPaymentTransactions.Include(a => a.UserShift).Where(a => a.UserShiftId == shiftItem.Id && a.SaleType == SharedLib.SaleType.Credit).Sum(a => (decimal?)a.Amount) ?? 0,
                    PrepaidAmountSales = context.UserShiftPaymentTransactions.Include(a => a.UserShift).Where(a => a.UserShiftId == shiftItem.Id && a.SaleType == SharedLib.SaleType.Prepaid).Sum(a => (decimal?)a.Amount) ?? 0
                };

                // Only when the shift's ExtraData yields a string value; a null value is still
                // possible and is handled on the deserialize line.
                if (Result<string?>.FromObject(shiftItem.ExtraData).Get(out string? value))
                {
                    // Any deserialize exception is swallowed, so malformed JSON leaves
                    // NumberOfClients and PricingJustification at their defaults and the row is
                    // still added.
                    try
                    {
                        Gizmo.Web.API.Security.Login.LoginExtraData? loginExtraData = value == null ? null : System.Text.Json.JsonSerializer.Deserialize<Gizmo.Web.API.Security.Login.LoginExtraData>(value);
                        if (loginExtraData != null)
                        {
                            // A missing client count becomes 0 here, while the top-users report
                            // copies it as it is.
                            item.NumberOfClients = loginExtraData.NumberOfClients ?? 0;
                            item.PricingJustification = loginExtraData.PriceModificationJustification;
                        }
                    }
                    catch
                    {

                    }
                }

                result.ShiftsLog.Add(item);
            };

            // Null and 0 both count as no filter; for example, UserId = 5 skips every row from
            // data.ActiveShifts and leaves only data.Shifts.
            if((filters.UserId ?? 0) == 0 && (filters.ShiftId ?? 0) == 0 && (filters.PosId ?? 0) == 0)
            {
                foreach (var item in data.ActiveShifts)
                {
                    addItem(context, item);
                }
            }
            // Rows from data.Shifts are added whatever the filter, after any rows from
            // data.ActiveShifts.
            foreach (var item in data.Shifts)
            {
                addItem(context, item);
            }

            return result;
        }

        /// <summary>
        /// Returns one TopUserData per shift, with user and order-taker groups, totals, and the
        /// shift's refunds, direct sales, invoice revenues and prepaid card sales in its Extra
        /// list.
        /// </summary>
        private async Task<Reporting.Reports.Users.TopUsersReportDTO> GetTopUsersReport(Reporting.Reports.Users.TopUsersReportFilterDTO filters)
        {
            using var context = dbContextProvider.CreateDBContext();
            var data = await GetShifts(context, filters);

            // These four lists are loaded once for the whole filter and then matched to each shift
            // in memory by ShiftId.
            var items = await this.GetRefunds(context, filters);
            var directSales = await this.GetDirectSales(context, filters, false, true);
            var invoiceRevenues = await GetInvoiceRevenues(context, filters);
            var prepaidCardSales = await GetPrepaidCardSales(context, filters);

            // Only active groups are loaded, so a user whose group is inactive ends up with no
            // group on the row.
            var userGroups = await context.UserGroups.Where(a => a.Active).ToListAsync();

            var result = new Reporting.Reports.Users.TopUsersReportDTO()
            {
                TimeRange = data.TimeRange,
                TopUsers = new()
            };

            var addItem = (Gizmo.DAL.Entities.UserShift shiftItem, bool active) =>
            {                
                // User1Group starts as an empty lookup and is filled only if findGroup finds a
                // group.
                var item = new Reporting.Reports.Users.TopUserData(shiftItem)
                {
                    User = new Reporting.Reports.DataLookup() { Id = shiftItem.LoginUserId, Name = context.Users.FirstOrDefault(a => a.Id == shiftItem.LoginUserId)?.Name },
                    Pos = new Reporting.Reports.DataLookup() { Id = shiftItem.LoginPosId, Name = context.Poses.FirstOrDefault(a => a.Id == shiftItem.LoginPosId)?.Name },
                    User1Group = new Reporting.Reports.DataLookup()
                };

                // Resolves a user's group: UserGroupId2 on the user wins; otherwise GroupId from
                // the user's ExtraData JSON is used, or 0 if absent or unreadable. For example,
                // UserGroupId2 = null and ExtraData {"GroupId":3} selects group 3 if it is active.
                var findGroup = (Gizmo.DAL.Entities.User? foundUser) =>
                {
                    if (foundUser != null)
                    {
                        int extraDataGroup = 0;
                        if (Result<string?>.FromObject(foundUser.ExtraData).Get(out string? value))
                        {
                            try
                            {
                                Gizmo.Web.API.Security.Users.UserExtraData userExtraData = value == null ? new() : System.Text.Json.JsonSerializer.Deserialize<Gizmo.Web.API.Security.Users.UserExtraData>(value);
                                extraDataGroup = userExtraData.GroupId ?? 0;
                            }
                            catch
                            {

                            }
                        }
                        return userGroups.FirstOrDefault(a => a.Id == (foundUser.UserGroupId2 ?? extraDataGroup));
                    }
                    return null;
                };

                // The user is looked up by item.Id as the TopUserData constructor set it; if no
                // user matches, User1Group stays empty.
                var user2 = context.Users.Where(a => a.Id == item.Id).FirstOrDefault();
                if (user2 != null)
                {
                    var grp = findGroup(user2);
                    if (grp != null)
                    {
                        item.User1Group.Id = grp.Id;
                        item.User1Group.Name = grp.Name;
                    }
                }

                // The login extra data supplies the client count, pricing justification and the
                // external order taker, who becomes User2 with their own group.
                if (Result<string?>.FromObject(shiftItem.ExtraData).Get(out string? value))
                {
                    try
                    {
                        Gizmo.Web.API.Security.Login.LoginExtraData? loginExtraData = value == null ? null : System.Text.Json.JsonSerializer.Deserialize<Gizmo.Web.API.Security.Login.LoginExtraData>(value);
                        if (loginExtraData != null)
                        {
                            item.NumberOfClients = loginExtraData.NumberOfClients;
                            item.PricingJustification = loginExtraData.PriceModificationJustification;
                            // If no user has the ExternalOrderTakerId, User2 and User2Group keep
                            // whatever values the row already had.
                            var user = context.Users.FirstOrDefault(a => a.Id == loginExtraData.ExternalOrderTakerId);

                            if (user != null)
                            {
                                item.User2.Id = user.Id;
                                item.User2.Name = user.Name;

                                var grp = findGroup(user);
                                if (grp != null)
                                {
                                    item.User2Group.Id = grp.Id;
                                    item.User2Group.Name = grp.Name;
                                }

                            }
                        }
                    }
                    catch
                    {

                    }
                }

                // The totals go into Extra under keys that carry their type prefix, ahead of the
                // detail entries, which are keyed by their own Type; ShowDetails starts false.
                item.Extra.Add(("Decimal.UserIncentive", (object)item.UserIncentive));
                item.Extra.Add(("Decimal.Revenue", (object)item.Revenue));
                item.Extra.Add(("Decimal.ExpectedAmount", (object)item.ExpectedAmount));
                item.Extra.Add(("Bool.ShowDetails", false));

                // Refunds for this shift are added oldest first; a customer lookup, with Id 0, is
                // created only when a customer name is present.
                var refunds = items.Where(a => a.ShiftId == item.ShiftId).ToList();
                foreach (var refundItem in refunds.OrderBy(a => a.Date))
                {
                    var refund = new Reporting.Reports.RefundData(refundItem)
                    {
                        User = new Reporting.Reports.DataLookup() { Id = refundItem.UserId, Name = context.Users.FirstOrDefault(a => a.Id == refundItem.UserId)?.Name },
                        Customer = String.IsNullOrEmpty(refundItem.CustomerName) ? null : new Reporting.Reports.DataLookup() { Id = 0, Name = refundItem.CustomerName },
                    };

                    item.Extra.Add((refund.Type, refund));
                }

                // Direct sales are matched and ordered like refunds, and also carry the point of
                // sale where they happened.
                var directItems = directSales.Where(a => a.ShiftId == item.ShiftId).ToList();
                foreach (var directItem in directItems.OrderBy(a => a.Date))
                {
                    var directSale = new Reporting.Reports.DirectSaleData(directItem)
                    {
                        User = new Reporting.Reports.DataLookup() { Id = directItem.UserId, Name = context.Users.FirstOrDefault(a => a.Id == directItem.UserId)?.Name },
                        Pos = new Reporting.Reports.DataLookup() { Id = directItem.PosId, Name = context.Poses.FirstOrDefault(a => a.Id == directItem.PosId)?.Name },
                        Customer = String.IsNullOrEmpty(directItem.CustomerName) ? null : new Reporting.Reports.DataLookup() { Id = 0, Name = directItem.CustomerName },
                    };

                    item.Extra.Add((directSale.Type, directSale));
                }

                // Invoice revenues are added in the order GetInvoiceRevenues returned them,
                // without sorting.
                var invoiceItems = invoiceRevenues.Where(a => a.ShiftId == item.ShiftId).ToList();
                foreach (var invoiceItem in invoiceItems)
                {
                    var it = new Reporting.Reports.InvoiceRevenueData(invoiceItem)
                    {
                        User = new Reporting.Reports.DataLookup() { Id = invoiceItem.UserId, Name = context.Users.FirstOrDefault(a => a.Id == invoiceItem.UserId)?.Name },
                        Customer = String.IsNullOrEmpty(invoiceItem.CustomerName) ? null : new Reporting.Reports.DataLookup() { Id = 0, Name = invoiceItem.CustomerName },
                    };

                    item.Extra.Add((it.Type, it));
                }

                // Prepaid card sales carry only the selling user's lookup and, like invoices, keep
                // their loaded order.
                var prepaidCards = prepaidCardSales.Where(a => a.ShiftId == item.ShiftId).ToList();
                foreach (var card in prepaidCards)
                {
                    var it = new Reporting.Reports.PrepaidCardSaleData(card)
                    {
                        User = new Reporting.Reports.DataLookup() { Id = card.UserId, Name = context.Users.FirstOrDefault(a => a.Id == card.UserId)?.Name },
                    };

                    item.Extra.Add((it.Type, it));
                }

                // Each row is appended in processing order, so rows from data.ActiveShifts precede
                // rows from data.Shifts.
                result.TopUsers.Add(item);
            };

            // Same rule as the shift log, but the two group filters also count, so setting
            // User1GroupId or User2GroupId alone also skips the rows from data.ActiveShifts.
            if ((filters.UserId ?? 0) == 0 && (filters.ShiftId ?? 0) == 0 && (filters.PosId ?? 0) == 0 && (filters.User1GroupId ?? 0) == 0 && (filters.User2GroupId ?? 0) == 0)
            {
                foreach (var item in data.ActiveShifts)
                {
                    addItem(item, true);
                }
            }
            // The second argument passed to addItem marks where the shift came from: true for
            // data.ActiveShifts above, false here.
            foreach (var item in data.Shifts)
            {
                addItem(item, false);
            }

            // The lambdas have run by this point, so the context can be disposed once the method
            // returns.
            return result;
        }
    }
}
