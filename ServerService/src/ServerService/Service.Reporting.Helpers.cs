using Gizmo.DAL.Entities;
using Microsoft.EntityFrameworkCore;
using ServerService.Reporting;
using SharedLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ServerService
{
    /// <summary>
    /// Key of the amount groupings in the financial report.
    /// </summary>
    public record Group<T>(T Amount);

    public partial class Service
    {
        /// <summary>
        /// Stock transaction reasons the product reports split the transactions by (StockTransaction.ReasonId).
        /// </summary>
        private const int PRODUCT_STOCK_RECEIVING = (int)StockTransactionType.Add;
        private const int PRODUCT_STOCK_CORRECT = (int)StockTransactionType.Remove;
        private const int PRODUCT_STOCK_RECORDS_COUNT = (int)StockTransactionType.Set;
        private const int PRODUCT_STOCK_SALE = (int)StockTransactionType.Sale;
        private const int PRODUCT_STOCK_WASTE = (int)StockTransactionType.Write;

        /// <summary>
        /// Expand option that loads the invoice of an order (OrderModel.Invoice).
        /// </summary>
        private const string EXPAND_OPTION_ORDER_INVOICE = "Invoice";

        /// <summary>
        /// Register transactions created within [dateFrom, dateTo); Value is signed (pay-ins positive, pay-outs negative).
        /// </summary>
        public async Task<List<RegisterTransactionDTO>> GetRegisterTransactionsWithinPeriodAsync(DateTime dateFrom, DateTime dateTo, int? operatorId = null, int? registerId = null)
        {
            using (var cx = GetDbNonProxyContext())
            {
                return await cx.RegisterTransactions
                    .Where(a => a.CreatedTime >= dateFrom && a.CreatedTime < dateTo &&
                        (!operatorId.HasValue || a.CreatedById == operatorId) && (!registerId.HasValue || a.RegisterId == registerId))
                    .Select(a => new RegisterTransactionDTO
                    {
                        TransactionType = a.Type,
                        Amount = a.Amount,
                        Value = a.Type == RegisterTransactionType.PayOut ? -a.Amount : a.Amount,
                        OperatorId = a.CreatedById,
                        CreatedTime = a.CreatedTime ?? default
                    }).ToListAsync();
            }
        }

        /// <summary>
        /// Payments made within the period on invoices created within the same period.
        /// </summary>
        public Task<List<InvoicePaymentDTO>> GetCurrentPaymentsWithinPeriodAsync(DateTime dateFrom, DateTime dateTo, int? operatorId = null, int? registerId = null)
        {
            return GetInvoicePaymentsWithinPeriodAsync(dateFrom, dateTo, operatorId, registerId,
                a => a.Invoice.CreatedTime >= dateFrom && a.Invoice.CreatedTime < dateTo && !a.Invoice.IsVoided);
        }

        /// <summary>
        /// Payments made within the period on invoices that are voided.
        /// </summary>
        public Task<List<InvoicePaymentDTO>> GetVoidedPaymentsWithinPeriodAsync(DateTime dateFrom, DateTime dateTo, int? operatorId = null, int? registerId = null)
        {
            return GetInvoicePaymentsWithinPeriodAsync(dateFrom, dateTo, operatorId, registerId, a => a.Invoice.IsVoided);
        }

        /// <summary>
        /// Payments made within the period on invoices created before it.
        /// </summary>
        public Task<List<InvoicePaymentDTO>> GetPastInvoicePaymentsWithinPeriodAsync(DateTime dateFrom, DateTime dateTo, int? operatorId = null, int? registerId = null)
        {
            return GetInvoicePaymentsWithinPeriodAsync(dateFrom, dateTo, operatorId, registerId, a => a.Invoice.CreatedTime < dateFrom);
        }

        private async Task<List<InvoicePaymentDTO>> GetInvoicePaymentsWithinPeriodAsync(DateTime dateFrom, DateTime dateTo, int? operatorId, int? registerId,
            System.Linq.Expressions.Expression<Func<InvoicePayment, bool>> invoiceFilter)
        {
            using (var cx = GetDbNonProxyContext())
            {
                return await cx.InvoicePayments
                    .Where(a => a.CreatedTime >= dateFrom && a.CreatedTime < dateTo &&
                        (!operatorId.HasValue || a.CreatedById == operatorId) && (!registerId.HasValue || a.RegisterId == registerId))
                    .Where(invoiceFilter)
                    .Select(a => new InvoicePaymentDTO
                    {
                        CreatedTime = a.CreatedTime,
                        InvoiceId = a.InvoiceId,
                        Amount = a.Amount,
                        Value = a.Amount,
                        RefundedAmount = a.RefundedAmount,
                        ValueRefunded = a.RefundedAmount,
                        RefundStatus = a.RefundStatus,
                        RefundMethodId = cx.InvoicePaymentRefund.Where(r => r.InvoicePaymentId == a.Id).Select(r => r.RefundMethodId).FirstOrDefault(),
                        PaymentMethodId = a.Payment.PaymentMethodId,
                        OperatorId = a.CreatedById,
                        RegisterId = a.RegisterId,
                        ShiftId = a.ShiftId,
                        UserGroupId = a.Invoice.User.UserGroupId,
                        AccountType = a.Invoice.User is UserGuest ? (int)Gizmo.DAL.AccountType.Guest : (int)Gizmo.DAL.AccountType.Member,
                        InvoiceIsVoided = a.Invoice.IsVoided,
                        InvoiceTotal = a.Invoice.Total,
                        InvoiceOutstanding = a.Invoice.Outstanding
                    }).ToListAsync();
            }
        }

        /// <summary>
        /// Seconds of one business day from workDayStart to workDayEnd ("HH:mm"); an end before the start runs past midnight.
        /// </summary>
        private static int GetWorkingDaySeconds(string workDayStart, string workDayEnd)
        {
            var start = TimeSpan.Parse(workDayStart);
            var end = TimeSpan.Parse(workDayEnd);
            var perDay = end > start ? end - start : TimeSpan.FromDays(1) - (start - end);
            return (int)perDay.TotalSeconds;
        }

        /// <summary>
        /// Seconds of business hours in the days that [dateFrom, dateTo) touches.
        /// </summary>
        private static long GetWorkingDaySeconds(string workDayStart, string workDayEnd, DateTime dateFrom, DateTime dateTo)
        {
            var days = Math.Max(0, (dateTo.Date - dateFrom.Date).Days);
            if (dateTo.TimeOfDay > TimeSpan.Zero || days == 0)
                days++;
            return (long)GetWorkingDaySeconds(workDayStart, workDayEnd) * days;
        }

        /// <summary>
        /// The stock entry of a product with OnHand worked out from the entries it depends on (targeted or bundled products).
        /// </summary>
        private Gizmo.Server.Models.ProductStockInfo CalculateStockInfo(Gizmo.Server.Models.ProductStockInfo product, IEnumerable<Gizmo.Server.Models.ProductStockInfo> products)
        {
            return new Gizmo.Server.Models.ProductStockInfo()
            {
                Id = product.Id,
                StockProductId = product.StockProductId,
                StockProductAmount = product.StockProductAmount,
                EnableStock = product.EnableStock,
                DisallowSaleIfOutOfStock = product.DisallowSaleIfOutOfStock,
                TargetDifferentProduct = product.TargetDifferentProduct,
                IsBundle = product.IsBundle,
                BundleSelfStock = product.BundleSelfStock,
                BundledProducts = product.BundledProducts,
                OnHand = GetProductCalculatedStock(product, products)
            };
        }
    }
}
