/*
 * Builds the printable report for a single invoice picked by filters.InvoiceId. One database query
 * projects the invoice header, its lines, its payments other than those with method id -4, the
 * refunds joined through the invoice's payments, and its first void into an anonymous object. The
 * method then copies the header into an InvoiceDTO, swaps the names of the built-in negative
 * payment method ids for localized labels, and attaches the line, payment and refund lists to the
 * report. A voided invoice with no refunds gets its void record appended as a zero-amount refund
 * entry.
 */
using SharedLib;
using CommandLine;
using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using MessagePack;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Serilog;
using Serilog.Formatting.Json;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Financial;
using System;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Resources;
using System.Text;
using System.Threading.Tasks;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService,
        IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService,
        IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService,
        IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService,
        IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Get invoice print data
        /// </summary>
        /// <param name="filters"></param>
        /// <returns></returns>
        public async Task<InvoiceReportDTO> GetInvoiceReportDataAsync(InvoiceReportFilterDTO filters)
        {
            // Sentinel refund method id given to the entry built from a void, so that entry is not
            // confused with any real refund method from the database.
            int NO_REFUND_ID = -999;

            // The dates are copied through for display only; the query below filters on InvoiceId
            // alone.
            var invoiceReport = new InvoiceReportDTO()
            {
                DateFrom = filters.DateFrom,
                DateTo = filters.DateTo,
                InvoiceId = filters.InvoiceId
            };

            // All localized labels are read once before the query, so the projection and the later
            // switch use them as plain string values.
            var resourceManager = ResourceManager;
            var cashLiteral = resourceManager.GetString("REPORTS_FINANCIAL_CASH");
            var depositLiteral = resourceManager.GetString("REPORTS_FINANCIAL_DEPOSIT");
            var ccLiteral = resourceManager.GetString("REPORTS_FINANCIAL_CREDIT_CARD");
            var pointsLiteral = resourceManager.GetString("REPORTS_FINANCIAL_POINTS");
            var guestLiteral = resourceManager.GetString("REPORTS_GUEST");
            var clientLiteral = resourceManager.GetString("REPORTS_ORDER_SOURCE_CLIENT");
            var unknownLiteral = resourceManager.GetString("REPORTS_ORDER_SOURCE_UNKNOWN");
            var posLiteral = resourceManager.GetString("REPORTS_ORDER_SOURCE_POS");
            var webLiteral = resourceManager.GetString("REPORTS_ORDER_SOURCE_WEB");
            var autoOrderLiteral = resourceManager.GetString("REPORTS_ORDER_AUTO");
            var noRefundLiteral = resourceManager.GetString("REPORTS_NO_REFUND");

            // The using declaration disposes the context when the method returns, so every
            // navigation property must be resolved inside the single query below.
            using var cx = GetDbNonProxyContext();

            // FirstOrDefaultAsync returns null when no invoice has this id, and the code after the
            // query reads result without a check, so the id must exist. OrderSource example: a
            // Client order from host "PC-05" becomes clientLiteral + ": PC-05". A Client order
            // without a host uses unknownLiteral. A POS order without a register becomes
            // autoOrderLiteral, and any other source becomes webLiteral. IsInBundle is true when
            // the line's extended row has a BundleLineId. Refunds are joined against all of the
            // invoice's payments, including method -4. Void is null when the invoice has no void
            // rows.
            var result = await cx.Invoices.Where(i => i.Id == filters.InvoiceId).Select(ac =>
            new
            {
                InvoiceId = ac.Id,
                ac.CreatedTime,
                OperatorId = ac.CreatedById,
                OperatorName = ac.CreatedBy.Username,
                ac.RegisterId,
                RegisterName = ac.Register.Name,
                UserId = ac.UserId,
                UserName = ac.User is UserGuest ? guestLiteral : ac.User.Username,
                OrderSource = ac.ProductOrder.Source == OrderSource.Client ? clientLiteral + ": " + (ac.ProductOrder.HostId.HasValue ? ac.ProductOrder.Host.Name : unknownLiteral) :
                  ac.ProductOrder.Source == OrderSource.POS ? (ac.ProductOrder.RegisterId.HasValue ? posLiteral + ": " + ac.ProductOrder.Register.Name : autoOrderLiteral) :
                  webLiteral,
                Value = ac.Total,
                PointsValue = ac.PointsTotal,
                PointsAward = ac.InvoiceLines.Sum(a => a.PointsAward),
                ac.Outstanding,
                ac.IsVoided,
                SoldProducts = ac.InvoiceLines.Select(line => new SoldProductDTO()
                {
                    ProductName = line.ProductName,
                    UnitPrice = line.UnitPrice,
                    Quantity = line.Quantity,
                    Tax = line.TaxTotal,
                    Value = line.Total,
                    PointsValue = line.PointsTotal,
                    PointsAward = line.PointsAward,
                    IsInBundle = cx.InvoiceLinesExtended.Where(a => a.Id == line.Id && a.BundleLineId.HasValue).Count() > 0 ? true : false
                }).ToList(),
                InvoicePayments = ac.InvoicePayments.Where(payment => payment.Payment.PaymentMethodId != -4).Select(payment => new InvoicePaymentDTO()
                {
                    CreatedTime = payment.CreatedTime,
                    Amount = payment.Amount,
                    RefundedAmount = payment.RefundedAmount,
                    PaymentMethodId = payment.Payment.PaymentMethodId,
                    PaymentMethodName = payment.Payment.PaymentMethod.Name,
                    OperatorId = payment.CreatedById,
                    OperatorName = payment.CreatedBy.Username,
                    RegisterId = payment.RegisterId,
                    RegisterName = payment.Register.Name,
                    ShiftId = payment.ShiftId,
                    UserGroupId = payment.User.UserGroupId,
                    IsGuest = payment.User is UserGuest
                }).ToList(),
                Refunds = ac.InvoicePayments.Join(cx.Refunds, payment => payment.PaymentId, refund => refund.PaymentId, (payment, refund) => new RefundDTO()
                {
                    CreatedTime = refund.CreatedTime,
                    OperatorId = refund.CreatedById,
                    OperatorName = refund.CreatedBy.Username,
                    RegisterId = refund.RegisterId,
                    RegisterName = refund.Register.Name,
                    RefundedAmount = refund.Amount,
                    RefundMethodId = refund.RefundMethodId,
                    RefundMethodName = refund.RefundMethod.Name
                }).ToList(),
                Void = ac.Voids.Select(a => new RefundDTO()
                {
                    CreatedTime = a.CreatedTime,
                    OperatorId = a.CreatedById,
                    OperatorName = a.CreatedBy.Username,
                    RegisterId = a.RegisterId,
                    RegisterName = a.Register.Name,
                    RefundedAmount = 0,
                    RefundMethodId = NO_REFUND_ID,
                    RefundMethodName = noRefundLiteral
                }).FirstOrDefault()
            }
            ).FirstOrDefaultAsync();

            // Quantity counts only lines that are not bundle members. For example, a bundle line
            // of quantity 1 plus two component lines of quantity 1 each gives 1, not 3. The cast
            // to int drops any fractional part of the sum. RefundedAmount sums only the payments
            // kept by the query's -4 filter.
            invoiceReport.Invoice = new InvoiceDTO()
            {
                InvoiceId = result.InvoiceId,
                CreatedTime = result.CreatedTime,
                OperatorId = result.OperatorId,
                OperatorName = result.OperatorName,
                RegisterId = result.RegisterId,
                RegisterName = result.RegisterName,
                UserId = result.UserId,
                UserName = result.UserName,
                OrderSource = result.OrderSource,
                Quantity = (int)result.SoldProducts.Where(a => a.IsInBundle == false).Sum(a => a.Quantity),
                Value = result.Value,
                PointsValue = result.PointsValue,
                PointsAward = result.PointsAward,
                Outstanding = result.Outstanding,
                IsVoided = result.IsVoided,
                RefundedAmount = result.InvoicePayments.Sum(a => a.RefundedAmount)
            };

            //Set payment method names appropriately from users point of view
            foreach (var item in result.InvoicePayments)
            {
                // Built-in methods have fixed negative ids and get localized labels; for example,
                // id -2 becomes ccLiteral. Any other id keeps the name loaded from the database.
                switch (item.PaymentMethodId)
                {
                    case -1:
                        item.PaymentMethodName = cashLiteral; //"Cash"
                        break;
                    case -2:
                        item.PaymentMethodName = ccLiteral; //"Credit Card"
                        break;
                    case -3:
                        item.PaymentMethodName = depositLiteral; //"Deposit"
                        break;
                    case -4:
                        item.PaymentMethodName = pointsLiteral; //"Points"
                        break;
                }
            }

            // The projected lists are assigned as they are, so the Refunds.Add below changes the
            // same list that result.Refunds holds.
            invoiceReport.SoldProducts = result.SoldProducts;
            invoiceReport.Payments = result.InvoicePayments;
            invoiceReport.Refunds = result.Refunds;

            //if it is void and no refund, then add void
            if (invoiceReport.Invoice.IsVoided && invoiceReport.Refunds.Count == 0)
            {
                // The void becomes a refund row with amount 0 and method id NO_REFUND_ID, labelled
                // noRefundLiteral. An invoice that already has real refunds does not get this row.
                invoiceReport.Refunds.Add(result.Void);
            }

            return invoiceReport;
        }
    }
}
