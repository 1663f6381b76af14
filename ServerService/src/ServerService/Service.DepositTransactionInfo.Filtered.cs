/*
 * Returns deposit transactions, newest first, as a list of info objects. Optional filter fields
 * are added one by one as Where clauses on a single IQueryable, and a manager who lacks one claim
 * is held to the current business day. Paging comes next, then a projection whose correlated
 * subqueries pull in related names, payment or refund data, void state and the same user's earlier
 * transaction. The database runs the whole query when ToList is called inside the context's using
 * block.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, Microsoft.Extensions.Hosting.IHostedService, ServerService.IGizmoService, ServerService.IHostService, ServerService.IGizmoServiceLog, ServerService.ILicenseManagmentService, ServerService.IConfigurableService, ServerService.IUserService, Gizmo.DAL.IGizmoDbContextProvider, ServerService.IReportsService, ServerService.IBackupService, ServerService.ISettingsService, Gizmo.DAL.IDBRepository, Gizmo.DAL.Contexts.IGizmoDbContextProviderConcrete, Gizmo.Server.Services.Repositories.IEventSource, Gizmo.Server.Services.IClientEventMessageProcessorService, Gizmo.Server.Services.Repositories.IDatabaseLogService, Gizmo.Server.Services.Repositories.IDatabaseTransactionsService
    {
        
        /// <summary>
        /// A null filter skips every filter condition and all paging, leaving only the business-day
        /// limit when it applies.
        /// </summary>
        public System.Collections.Generic.IEnumerable<DepositTransactionInfo> DepositTransactionInfoGet(DepositTransactionInfoFilter filter)
        {
            // The context is disposed when this block ends, so the query has to be materialized
            // inside it, as ToList does at the end.
            using (var cx = this.GetDbNonProxyContext())
            {
                // Sorting comes first so that the later Take and Skip page through the
                // newest-first order.
                IQueryable<Gizmo.DAL.Entities.DepositTransaction> query = cx.DepositTransactions.OrderByDescending(tr => tr.CreatedTime).AsQueryable();
                if (filter != null)
                {
                    if (filter.CreatedById.HasValue)
                    {
                        query = query.Where(tr => tr.CreatedById == filter.CreatedById);
                    }
                    if (filter.UserId.HasValue)
                    {
                        query = query.Where(tr => tr.UserId == filter.UserId);
                    }
                    if (filter.Type.HasValue)
                    {
                        // The nullable filter value is cast to the entity's enum type. HasValue
                        // was checked above, so the cast is not applied to null here.
                        query = query.Where(tr => tr.Type == ((SharedLib.DepositTransactionType)(filter.Type)));
                    }
                    if (filter.RegisterId.HasValue)
                    {
                        query = query.Where(tr => tr.RegisterId == filter.RegisterId);
                    }
                    if (filter.Start.HasValue)
                    {
                        query = query.Where(tr => tr.CreatedTime >= filter.Start);
                    }
                    if (filter.End.HasValue)
                    {
                        query = query.Where(tr => tr.CreatedTime <= filter.End);
                    }
                }
                // With no current manager principal, no date limit is added.
                if (this.CurrentManagerPrincipal != null)
                {
                    // Only a manager without a claim of type "Sale" and value
                    // "ViewPastDaysDeposits" is limited to transactions since the start of the
                    // current business day.
                    if (!this.CurrentManagerPrincipal.Claims.Where(a => a.Type == "Sale" && a.Value == "ViewPastDaysDeposits").Any())
                    {
                        // The default boundary is local midnight today. It is used when the
                        // BUSINESS_DAY_START setting is missing or empty.
                        var businessDayStart = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day);
                        var businessDayStartSetting = cx.Settings.Where(a => a.Name == "BUSINESS_DAY_START").FirstOrDefault();
                        if (businessDayStartSetting != null && !string.IsNullOrEmpty(businessDayStartSetting.Value))
                        {
                            // TimeSpan.Parse throws on a malformed setting value. Only the hours,
                            // minutes and seconds of the parsed value are used.
                            var businessDayStartSettingTimeSpan = System.TimeSpan.Parse(businessDayStartSetting.Value);
                            businessDayStart = new System.DateTime(System.DateTime.Now.Year, System.DateTime.Now.Month, System.DateTime.Now.Day, businessDayStartSettingTimeSpan.Hours, businessDayStartSettingTimeSpan.Minutes, businessDayStartSettingTimeSpan.Seconds);
                            // If the configured start has not yet been reached today, the business
                            // day began yesterday. For example, a start of 06:00:00 checked at
                            // 03:00 gives 06:00 today, which is in the future, so the boundary
                            // becomes 06:00 yesterday.
                            if (businessDayStart > System.DateTime.Now)
                            {
                                businessDayStart = businessDayStart.AddDays(-1);
                            }
                        }
                        // The boundary is captured in the expression and goes to the database as a
                        // parameter.
                        query = query.Where(a => a.CreatedTime >= businessDayStart);
                    }
                }
                if (filter != null)
                {
                    // Take is applied before Skip. With Take=10 and Skip=5, the result is rows 6
                    // to 10 of the first ten, so five rows in all.
                    if (filter.Take.HasValue)
                    {
                        query = query.Take(filter.Take.Value);
                    }
                    if (filter.Skip.HasValue)
                    {
                        query = query.Skip(filter.Skip.Value);
                    }
                }
                // Type value 0 is matched with deposit payments and value 1 with refunds. These
                // decide the payment method, void fields and deposit payment id, which stay null
                // or false for any other type. The previous-transaction fields come from the same
                // user's row with the next lower Id, not the next earlier CreatedTime.
                // PreviousBalance is 0 when no such row exists. IsVoid is true for a refund row
                // that has a PaymentId.
                var result = query.Select(dt => new DepositTransactionInfo()
                {
                    Amount = dt.Amount, 
                    UserId = dt.UserId, 
                    Username = dt.User.Username, 
                    CurrentTransactionType = ((SharedLib.DepositTransactionType)(dt.Type)), 
                    CurrentTransactionId = dt.Id, 
                    RegisterId = dt.RegisterId, 
                    RegisterName = (dt.RegisterId != null) ? dt.Register.Name : null, 
                    CurrentTransactionDate = dt.CreatedTime, 
                    CreatedById = dt.CreatedById, 
                    CreatedByUsername = (dt.CreatedById != null) ? dt.CreatedBy.Username : null, 
                    CurrentBalance = dt.Balance, 
                    PaymentMethodId = (((int)(dt.Type)) == 0) ? cx.DepositPayments.Where((payment) => (payment.DepositTransactionId == dt.Id)).Select((payment) => payment.Payment.PaymentMethodId).FirstOrDefault() : ((((int)(dt.Type)) == 1) ? cx.Refunds.Where((refund) => (refund.DepositTransactionId == ((System.Nullable<int>)(dt.Id)))).Select((refund) => refund.RefundMethodId).FirstOrDefault() : default(System.Nullable<int>)), 
                    PaymentMethodName = (((int)(dt.Type)) == 0) ? cx.DepositPayments.Where((payment) => (payment.DepositTransactionId == dt.Id)).Select((payment) => payment.Payment.PaymentMethod.Name).FirstOrDefault() : ((((int)(dt.Type)) == 1) ? cx.Refunds.Where((refund) => (refund.DepositTransactionId == ((System.Nullable<int>)(dt.Id)))).Select((refund) => refund.RefundMethod.Name).FirstOrDefault() : null), 
                    PreviousBalance = cx.DepositTransactions.Where((tr) => ((tr.Id < dt.Id) && (tr.UserId == dt.UserId))).OrderByDescending((tr) => tr.Id).Select((tr) => ((decimal?)(tr.Balance))).FirstOrDefault() ?? 0m, 
                    PreviousTransactionId = cx.DepositTransactions.Where((tr) => ((tr.Id < dt.Id) && (tr.UserId == dt.UserId))).OrderByDescending((tr) => tr.Id).Select((tr) => ((int?)(tr.Id))).FirstOrDefault(), 
                    PreviousTransactionDate = cx.DepositTransactions.Where((tr) => ((tr.Id < dt.Id) && (tr.UserId == dt.UserId))).OrderByDescending((tr) => tr.Id).Select((tr) => ((System.Nullable<System.DateTime>)(tr.CreatedTime))).FirstOrDefault(), 
                    PreviousTransactionType = cx.DepositTransactions.Where((tr) => ((tr.Id < dt.Id) && (tr.UserId == dt.UserId))).OrderByDescending((tr) => tr.Id).Select((tr) => ((System.Nullable<SharedLib.DepositTransactionType>)(tr.Type))).FirstOrDefault(), 
                    IsVoided = (((int)(dt.Type)) == 0) ? cx.DepositPayments.Where((payment) => (payment.DepositTransactionId == dt.Id)).Select((payment) => payment.IsVoided).FirstOrDefault() : false, 
                    VoidedDate = (((int)(dt.Type)) == 0) ? cx.DepositPayments.Where((payment) => (payment.DepositTransactionId == dt.Id)).Select((payment) => payment.Voids.Select((v) => ((System.Nullable<System.DateTime>)(v.CreatedTime))).FirstOrDefault()).FirstOrDefault() : null, 
                    DepositPaymentId = (((int)(dt.Type)) == 0) ? cx.DepositPayments.Where((payment) => (payment.DepositTransactionId == dt.Id)).Select((payment) => ((int?)(payment.Id))).FirstOrDefault() : null, 
                    IsVoid = (((int)(dt.Type)) == 1) ? cx.Refunds.Where((refund) => (refund.DepositTransactionId == ((System.Nullable<int>)(dt.Id)))).Select((refund) => (refund.PaymentId != null)).FirstOrDefault() : false, 
                    });
                // Runs the composed query against the database while the context is still open.
                return result.ToList();
            }
        }
    }
}
