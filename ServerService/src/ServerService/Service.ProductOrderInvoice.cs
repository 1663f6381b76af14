/*
 * Provides invoice querying and one-step order invoicing for the partial Service class. InvoiceGet
 * builds a no-tracking invoice query from caller filters. It handles a "PaymentMethodId" filter
 * separately by matching invoice payments, and it narrows results by the current manager's "Sale"
 * claims unless permissions are ignored. Both ProductOrderInvoice overloads run invoice creation
 * inside DefaultDbContext.RetryBeforeThrow, opening a fresh non-proxy context on each attempt. The
 * product overload first picks a pay type, then builds order lines and currency or points payments
 * before handing off to InvoiceCreateFromNewOrder. The time-credit helper blocks on an async query
 * that adds unpaid invoiced session amounts to the rates of active sessions.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using SharedLib;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog,
                            ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService,
                            IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Returns invoices matching the filters, newest first, limited by the current manager's
        /// invoice claims unless ignorePermissions is true.
        /// </summary>
        public IEnumerable<Invoice> InvoiceGet(IEnumerable<Filter> filters, DefaultDbContext cx, bool ignorePermissions = false)
        {
            ThrowIfContextIsNull(cx);

            //filter out fake filter "PaymentMethodId"
            List<Filter> commonFilters = filters.Where(a => a.PropertyName != "PaymentMethodId").ToList();

            //get Fake filter "PaymentMethod" and apply in a different way
            Filter paymentMethodFilter = filters.Where(a => a.PropertyName == "PaymentMethodId").FirstOrDefault();

            // Only the non-payment-method filters become the Invoice predicate; the payment method
            // filter is applied later against InvoicePayments.
            Expression<Func<Invoice, bool>> filterExpression = commonFilters.GetExpression<Invoice>();

            IQueryable<Invoice> dbset = cx.Invoices
                .AsNoTracking()
                .Include(filters)
                .Include(iv => iv.InvoicePayments).ThenInclude(ivp => ivp.Payment)
                .Where(filterExpression);

            // With no current manager principal, or with ignorePermissions set, every claim check
            // below is skipped and all filtered invoices are returned.
            if (CurrentManagerPrincipal != null && !ignorePermissions)
            {
                bool canViewInvoices = CurrentManagerPrincipal.Claims.Where(a => a.Type == "Sale" && a.Value == "ViewInvoices").Any();

                if (canViewInvoices)
                {
                    //can user view paid invoices
                    bool canViewPaidInvoices = CurrentManagerPrincipal.Claims.Where(a => a.Type == "Sale" && a.Value == "ViewPaidInvoices").Any();

                    //if paid invoices may not be viewed only return the unpaid ones
                    if (!canViewPaidInvoices)
                    {
                        // Without the ViewPaidInvoices claim, only partially paid and outstanding
                        // invoices remain.
                        dbset = dbset.Where(a => a.Status == InvoiceStatus.PartialyPaid || a.Status == InvoiceStatus.Outstanding);
                    }

                    //can user view all or just some invoices
                    bool canViewAllInvoices = CurrentManagerPrincipal.Claims.Where(a => a.Type == "Sale" && a.Value == "ViewPastDaysInvoices").Any();

                    //if canViewLimitedInvoices read date setting and apply
                    if (!canViewAllInvoices)
                    {
                        // Without a usable BUSINESS_DAY_START setting, the cutoff is midnight
                        // today in local time.
                        var businessDayStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);

                        Setting businessDayStartSetting = (from s in cx.Settings
                                                           where s.Name == "BUSINESS_DAY_START"
                                                           select s).FirstOrDefault();
                        if (businessDayStartSetting != null && !string.IsNullOrEmpty(businessDayStartSetting.Value))
                        {
                            // TimeSpan.Parse throws on a value it cannot parse, so a malformed
                            // setting fails the whole query.
                            var parsedTimeSpan = TimeSpan.Parse(businessDayStartSetting.Value);
                            businessDayStart = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, parsedTimeSpan.Hours, parsedTimeSpan.Minutes, parsedTimeSpan.Seconds);

                            //if the businessDayStart is in the future subtract one day
                            if (businessDayStart > DateTime.Now)
                            {
                                businessDayStart = businessDayStart.AddDays(-1);
                            }
                        }

                        // Without the ViewPastDaysInvoices claim, only invoices created since the
                        // current business day started are returned.
                        dbset = dbset.Where(a => a.CreatedTime >= businessDayStart);
                    }


                }
                else
                {
                    //dont return anything, user has no permission to view invoices
                    return new List<Invoice>();
                }
            }

            if (paymentMethodFilter != null)
            {
                // Keeps only invoices that have at least one payment made with the requested
                // payment method.
                dbset = dbset.Where(a => a.InvoicePayments.Where(p => p.Payment.PaymentMethodId == (int)paymentMethodFilter.Value).Count() > 0);
            }

            // The query is ordered by creation time, newest first, before ToResultSet receives the
            // original filter list.
            List<Invoice> result = dbset.OrderByDescending(x => x.CreatedTime).ToResultSet(filters);
            return result;
        }

        /// <summary>
        /// Invoices a single product, or a bundle, for a user, choosing the pay type and building
        /// the payments from the resulting main order line.
        /// </summary>
        public Invoice ProductOrderInvoice(int userId, int productId, int quantity, int? paymentMethodId, bool receiptOverride = false)
        {
            Invoice invoice = DefaultDbContext.RetryBeforeThrow(() =>
            {
                // A new context is created inside the lambda, so each retry attempt starts with a
                // fresh context.
                using var cx = GetDbNonProxyContext();

                ProductBase product = cx.DemandFind<ProductBase>(productId);
                UserMember user = cx.DemandFind<UserMember>(userId);

                OrderLinePayType payType = OrderLinePayType.Currency;
                List<Payment> payments = new List<Payment>();

                // Precedence is mixed mode first, then an explicit payment method, then
                // points-required; if none applies, the pay type stays Currency.
                if (ProductMixedModeRequired(userId, productId, cx))
                {
                    payType = OrderLinePayType.Mixed;
                }
                else if (paymentMethodId.HasValue)
                {
                    // A payment method id of -4 selects points; the points payment built further
                    // down also uses -4.
                    payType = paymentMethodId == -4 ? OrderLinePayType.Points : OrderLinePayType.Currency;
                }
                else if (ProductPointsRequired(userId, productId, cx))
                {
                    payType = OrderLinePayType.Points;
                }

                //Order Lines for product bundle
                bool isBundle = product is ProductBundle;

                IList<ProductOL> otherOrderLineProducts = new List<ProductOL>();  //other product that are part of bundle
                ProductOL mainOrderLineProduct = null;//main product of the Product bundle

                if (isBundle)
                {
                    // For a bundle, one call returns every order line; the line whose ProductId
                    // equals the requested product becomes the main line, and all others are kept
                    // as extra lines.
                    var orderlines = OrderLineCreate(productId, null, userId, user.UserGroupId, quantity, payType, null, cx);

                    foreach (var ol in orderlines)
                    {
                        if (ol is ProductOLProduct && (ol as ProductOLProduct).ProductId == productId)
                        {
                            mainOrderLineProduct = ol;
                        }
                        else
                        {
                            otherOrderLineProducts.Add(ol);
                        }
                    }
                }
                else
                {
                    mainOrderLineProduct = OrderLineCreate(productId, userId, user.UserGroupId, quantity, payType, null, cx);
                }


                // A currency payment is added only when a payment method was given and the main
                // line total is above zero, so a zero-priced item gets no currency payment.
                if (mainOrderLineProduct.PayType == OrderLinePayType.Currency ||
                    mainOrderLineProduct.PayType == OrderLinePayType.Mixed)
                {
                    if (paymentMethodId != null && mainOrderLineProduct.Total > 0)
                    {
                        payments.Add(new Payment()
                        {
                            UserId = userId,
                            PaymentMethodId = (int)paymentMethodId,
                            Amount = mainOrderLineProduct.Total,
                            AmountReceived = mainOrderLineProduct.Total
                        });
                    }
                }

                // A points payment for the main line's points total is added for Points or Mixed
                // pay types when that total is positive.
                if (mainOrderLineProduct.PayType == OrderLinePayType.Points ||
                    mainOrderLineProduct.PayType == OrderLinePayType.Mixed)
                {
                    if (mainOrderLineProduct.PointsTotal > 0)
                    {

                        payments.Add(new Payment()
                        {
                            UserId = userId,
                            PaymentMethodId = -4,
                            Amount = mainOrderLineProduct.PointsTotal,
                            AmountReceived = mainOrderLineProduct.PointsTotal,
                        });
                    }

                }

                // Order totals come from the main line alone; SubTotal is the total minus tax, so
                // a total of 12 with tax of 2 gives 10.
                ProductOrder order = new ProductOrder
                {
                    UserId = userId,
                    Total = mainOrderLineProduct.Total,
                    PointsTotal = mainOrderLineProduct.PointsTotal,
                    Tax = mainOrderLineProduct.TaxTotal,
                    SubTotal = mainOrderLineProduct.Total - mainOrderLineProduct.TaxTotal,
                };

                order.OrderLines.Add(mainOrderLineProduct);

                // Bundle extra lines are added after the main line but do not change the order
                // totals set above.
                if (isBundle)
                {
                    foreach (var otherProduct in otherOrderLineProducts)
                    {
                        order.OrderLines.Add(otherProduct);
                    }
                }

                return InvoiceCreateFromNewOrder(order, payments, cx, null, true, receiptOverride, false);
            }, 10, 100, 1000);

            return invoice;
        }

        /// <summary>
        /// Invoices an order and payments built by the caller, retrying creation with a new context
        /// on each attempt.
        /// </summary>
        public Invoice ProductOrderInvoice(ProductOrder order, IEnumerable<Payment> payments, bool receiptOverride = false)
        {
            try
            {
                Invoice invoice = DefaultDbContext.RetryBeforeThrow(() =>
                {
                    using var cx = GetDbNonProxyContext();

                    return InvoiceCreateFromNewOrder(order, payments, cx, null, true, receiptOverride, false);
                }, 10, 100, 1000);
                return invoice;
            }
            catch (Exception ex)
            {
                // The failure is logged as critical, then rethrown unchanged so callers still see
                // the original exception.
                Logger.LogCritical(ex, "Order invoicing failed.");
                throw;
            }
        }

        /// <summary>
        /// Sync wrapper that blocks the calling thread on the async sales credit lookup.
        /// </summary>
        private decimal GetUserSalesCredit(int userId, DefaultDbContext cx, System.Threading.CancellationToken ct = default)
        {
            return GetUserSalesCreditAsync(userId, cx, ct).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Sync wrapper that blocks the calling thread on the async time credit lookup.
        /// </summary>
        private decimal GetUserTimeCredit(int userId, DefaultDbContext cx, System.Threading.CancellationToken ct = default)
        {
            return GetUserTimeCreditAsycn(userId, cx, ct).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Projects to distinct (invoice Id, Outstanding) pairs so that an invoice with several
        /// session lines for the user is counted once; DefaultIfEmpty makes both sums zero when no
        /// rows match.
        /// </summary>
        private async Task<decimal> GetUserTimeCreditAsycn(int userId, DefaultDbContext cx, System.Threading.CancellationToken ct = default)
        {
            //users outstanding invoiced unpaid session time
            decimal unpaidUsage = await cx.InvoiceLineSession.AsNoTracking()
                .Where(a => a.UserId == userId && !a.IsVoided && !a.Invoice.IsVoided && a.Invoice.Status != InvoiceStatus.Paid)
                .Select(a => new { a.Invoice.Id, a.Invoice.Outstanding }).Distinct()
                .Select(a => a.Outstanding).DefaultIfEmpty().SumAsync(ct);

            //add user unpaid sessions
            decimal currentActiveSessionTotal = await cx.UsageSessions.AsNoTracking()
                .Where(a => a.UserId == userId && a.IsActive)
                .Select(a => a.RatesTotal).DefaultIfEmpty().SumAsync(ct);

            // The result is the unpaid invoiced usage plus the running total of active sessions;
            // for example, 5 outstanding plus 3 active gives 8.
            return unpaidUsage + currentActiveSessionTotal;
        }
    }
}
