/*
 * Serves the reporting HTTP API as version 1.0 of a secured controller. Almost every action binds
 * its filter values from the request and passes them unchanged to a matching report method on the
 * shared Service, returning that method's result. The two user ranking actions are the exceptions:
 * each builds an Entity Framework query in its own non-proxy database context, applies optional
 * filters, groups rows per user, orders the groups by a summed amount and fetches the list before
 * the context is disposed. Actions keep no state between requests, so calls can come in any order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using Gizmo.DAL.Entities;
using SharedLib;
using Gizmo.Server.Web.Api.Controllers;
using Microsoft.AspNetCore.Mvc;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Applications;
using ServerService.Reporting.Reports.Financial;
using ServerService.Reporting.Reports.Hosts;
using ServerService.Reporting.Reports.Overview;
using ServerService.Reporting.Reports.Shifts;
using ServerService.Reporting.Reports.Users;
using ServerService.Web.Api.Controllers.Models;
using UserReportFilterDTO = ServerService.Reporting.Reports.Users.UserReportFilterDTO;

namespace ServerService.Web.Api.Controllers
{
    /// <summary>
    /// Every action here answers GET only; the routes are relative to whatever base route the
    /// secured base class or the routing setup provides.
    /// </summary>
    [ApiVersion("1.0")]
    public class ReportsController : SecuredControllerWithServiceBase
    {
        /// <summary>
        /// The base constructor receives the service and exposes it as the Service property that
        /// every action below reads.
        /// </summary>
        public ReportsController(Service service)
            : base(service)
        {
        }

        #region Actions

        /// <summary>
        /// Each of the four filters may be null, and all four go to the service untouched, so how a
        /// missing value is read is decided there; this action and Sale run synchronously.
        /// </summary>
        [Route("[action]")]
        [HttpGet]
        public SaleSummaryReport SaleSummary(DateTime? start, DateTime? end,
                                                    int? employeeId, int? registerId)
        {
            return Service.SaleSummaryReportGet(start, end, employeeId, registerId);
        }


        /// <summary>
        /// Takes the same parameters as SaleSummary but asks the service for the detailed sale
        /// report instead of the summary.
        /// </summary>
        [Route("[action]")]
        [HttpGet]
        public SaleReport Sale(DateTime? start, DateTime? end, int? employeeId, int? registerId)
        {
            return Service.SaleReportGet(start, end, employeeId, registerId);
        }


        /// <summary>
        /// Returns one UserSpending row per user and username pair, with payments split into
        /// columns by payment method id and the biggest spenders first.
        /// </summary>
        [Route("users/spending/")]
        [HttpGet]
        public async Task<IEnumerable<UserSpending>> UserSpendingAsync(int? userId, int? max, DateTime? start, DateTime? end, int? userGroupId)
        {
            // The using declaration disposes the context when the method ends, so the query must
            // be fully fetched before then; that is why each branch of the return awaits
            // ToListAsync rather than returning the IQueryable.
            using var dbContext = Service.GetDbNonProxyContext();

            // The base query drops invoices of guest users through a type test on the User entity,
            // drops voided invoices and drops those with status Unpaid; any other status stays in.
            var invoices = dbContext.Invoices
                .Where(INVOICE => !(INVOICE.User is UserGuest) && !INVOICE.IsVoided && INVOICE.Status != InvoiceStatus.Unpaid);

            // Each optional filter adds one more Where, so the filters given combine with AND, and
            // a null filter leaves the query as it is.
            if (userId != null)
                invoices = invoices.Where(INVOICE => INVOICE.UserId == userId);

            if (userGroupId != null)
                invoices = invoices.Where(INVOICE => INVOICE.User.UserGroupId == userGroupId);

            // Both date bounds are inclusive; if start and end are the same instant, only invoices
            // created at exactly that time match.
            if (start != null)
                invoices = invoices.Where(INVOICE => INVOICE.CreatedTime >= start);

            if (end != null)
                invoices = invoices.Where(INVOICE => INVOICE.CreatedTime <= end);


            // Users are ranked by the sum of all their invoice payments except those with method
            // id -4, the id that is summed into Points below. Points therefore never push a user
            // up the list. Users with equal sums have no defined order between them. An empty sum
            // is 0, so a group with no matching payments yields 0. Ordering must come before
            // Take, so that max keeps the top spenders and not an arbitrary subset.
            IQueryable<UserSpending> spending = invoices
                .GroupBy(INVOICE => new {INVOICE.UserId, INVOICE.User.Username})
                .OrderByDescending(GROUP => GROUP.SelectMany(INVOICE => INVOICE.InvoicePayments.Where(PAYMENT => PAYMENT.Payment.PaymentMethodId != -4)).Select(PAYMENT => PAYMENT.Amount).Sum())
                .Select(GROUP => new UserSpending
                {
                    UserId = GROUP.Key.UserId,
                    Username = GROUP.Key.Username,
                    Deposits = GROUP.SelectMany(INVOICE => INVOICE.InvoicePayments.Where(IVP => IVP.Payment.PaymentMethodId == -3).Select(IVP => IVP.Amount)).Sum(),
                    Cash = GROUP.SelectMany(INVOICE => INVOICE.InvoicePayments.Where(IVP => IVP.Payment.PaymentMethodId == -1 || IVP.Payment.PaymentMethodId > 0).Select(IVP => IVP.Amount)).Sum(),
                    CreditCard = GROUP.SelectMany(INVOICE => INVOICE.InvoicePayments.Where(IVP => IVP.Payment.PaymentMethodId == -2).Select(IVP => IVP.Amount)).Sum(),
                    Points = (int) GROUP.SelectMany(INVOICE => INVOICE.InvoicePayments.Where(IVP => IVP.Payment.PaymentMethodId == -4).Select(IVP => IVP.Amount)).Sum()
                })
            ;

            // Columns, traced: a user with payments of 10 by method -1, 7 by method 3, 5 by method
            // -2 and 100 by method -4 ranks on 22 and gets Cash 17, CreditCard 5, Deposits 0 and
            // Points 100. A payment whose method id is 0 or below -4 counts toward the rank but
            // lands in no column. When max is given, only the first max rows of that order are
            // fetched.
            return max != null
                ? await spending.Take((int) max).ToListAsync()
                : await spending.ToListAsync();
        }


        /// <summary>
        /// Returns anonymous rows carrying UserId, Username and PointsAward, so the response shape
        /// is set only by the projection below and has no named type.
        /// </summary>
        [Route("users/points/earning/")]
        [HttpGet]
        public async Task<ActionResult<IEnumerable<object>>> UserTopPointEarnerAsync(int? userId, int? max, DateTime? start, DateTime? end, int? userGroupId)
        {
            using var dbContext = Service.GetDbNonProxyContext();

            // Unlike the spending report, this one works on invoice lines and keeps only lines
            // whose invoice is Closed and not voided. The user, group and date filters therefore
            // test each line's own UserId and CreatedTime and not the invoice's.
            var invoiceLines = dbContext.InvoiceLines
                .Where(IVL => !(IVL.User is UserGuest) && IVL.Invoice.Status == InvoiceStatus.Closed && !IVL.Invoice.IsVoided);

            // Same filter pattern as the spending report: each non-null value narrows the lines,
            // combined with AND.
            if (userId != null)
                invoiceLines = invoiceLines.Where(IVL => IVL.UserId == userId);

            if (userGroupId != null)
                invoiceLines = invoiceLines.Where(IVL => IVL.User.UserGroupId == userGroupId);

            // Both bounds are inclusive, so a line created exactly at start or at end is counted.
            if (start != null)
                invoiceLines = invoiceLines.Where(IVL => IVL.CreatedTime >= start);

            if (end != null)
                invoiceLines = invoiceLines.Where(IVL => IVL.CreatedTime <= end);

            // Users are ranked by the total PointsAward of their lines. A group with nothing to
            // sum counts as 0. Take is applied after this ordering, so max
            // returns the highest earners. Users with equal totals have no defined order between
            // them.
            var topPointsEarners = invoiceLines
                .GroupBy(IVL => new {IVL.UserId, IVL.User.Username})
                .OrderByDescending(GROUP => GROUP.Select(IVL => IVL.PointsAward).Sum())
                .Select(GROUP => new
                {
                    GROUP.Key.UserId,
                    GROUP.Key.Username,
                    PointsAward = GROUP.Select(IVL => IVL.PointsAward).Sum()
                });

            // The list is fetched here, inside the lifetime of the using-scoped context. A max of
            // 3 returns the three users with the largest PointsAward totals.
            return max != null
                ? await topPointsEarners.Take((int) max).ToListAsync()
                : await topPointsEarners.ToListAsync();
        }

        #region UserGeneral

        /// <summary>
        /// The int constraint on the route means a non-numeric user segment does not match this
        /// action at all.
        /// </summary>
        [Route("users/{userId:int}/general/")]
        [HttpGet]
        public ActionResult<UserGeneralReport> UserGeneralReport([FromRoute] [Required] int userId)
        {
            // The service result is wrapped into the ActionResult through its implicit conversion,
            // with no extra status handling here.
            return Service.UserGeneralReportGet(userId);
        }

        #endregion

        #region Web reports

        #region Overview

        /// <summary>
        /// Each public property of the filter DTO is filled from a query-string value of the same
        /// name; anything not given keeps the DTO's default.
        /// </summary>
        [Route("overview")]
        [HttpGet]
        public async Task<OverviewReportDTO> OverviewWebReport([FromQuery] OverviewReportFilterDTO filters)
        {
            return await Service.GetOverviewReportAsync(filters);
        }

        #endregion

        #region Financial

        /// <summary>
        /// Base route of the financial report; the three variants below call the same service
        /// method with the same handling.
        /// </summary>
        [Route("financial")]
        [HttpGet]
        public async Task<FinancialReportDTO> FinancialWebReport([FromQuery] FinancialReportFilterDTO filters)
        {
            return await Service.GetFinancialReportAsync(filters);
        }


        /// <summary>
        /// The variants of each web report with extra route segments all call the same service
        /// method with the filter bound from the query string; the ids the route template names
        /// come from the route.
        /// </summary>
        [Route("financial/operator/{OperatorId}")]
        [HttpGet]
        public async Task<FinancialReportDTO> FinancialReportForOperator([FromQuery] FinancialReportFilterDTO filters)
        {
            return await Service.GetFinancialReportAsync(filters);
        }


        /// <summary>
        /// The body reads no route value itself; the filter object goes to the service exactly as
        /// it was bound.
        /// </summary>
        [Route("financial/operator/{OperatorId}/register/{RegisterId}")]
        [HttpGet]
        public async Task<FinancialReportDTO> FinancialReportForOperatorAndRegister(
            [FromQuery] FinancialReportFilterDTO filters)
        {
            return await Service.GetFinancialReportAsync(filters);
        }


        /// <summary>
        /// Same call as the base financial action; only the URL shape differs.
        /// </summary>
        [Route("financial/register/{RegisterId}")]
        [HttpGet]
        public async Task<FinancialReportDTO> FinancialReportForRegister([FromQuery] FinancialReportFilterDTO filters)
        {
            return await Service.GetFinancialReportAsync(filters);
        }

        #endregion

        #region HostUsage

        /// <summary>
        /// Host usage report over the filters bound from the query string.
        /// </summary>
        [Route("hostusage")]
        [HttpGet]
        public async Task<HostUsageReportDTO> HostUsageWebReport([FromQuery] HostUsageReportFilterDTO filters)
        {
            return await Service.GetHostUsageReportAsync(filters);
        }


        /// <summary>
        /// Variant path of the host usage report; it calls the same service method with the same
        /// handling.
        /// </summary>
        [Route("hostusage/hostgroup/{HostGroupId}")]
        [HttpGet]
        public async Task<HostUsageReportDTO> HostUsageReportForHostGroup([FromQuery] HostUsageReportFilterDTO filters)
        {
            return await Service.GetHostUsageReportAsync(filters);
        }

        #endregion

        #region Product

        /// <summary>
        /// The product report has only this route, so a request must carry the ProductId segment to
        /// reach it.
        /// </summary>
        [Route("product/{ProductId}")]
        [HttpGet]
        public async Task<ProductReportDTO> ProductWebReport([FromQuery] ProductReportFilterDTO filters)
        {
            return await Service.GetProductReportAsync(filters);
        }

        #endregion

        #region Products

        /// <summary>
        /// Products report with no extra route segments.
        /// </summary>
        [Route("products")]
        [HttpGet]
        public async Task<ProductsReportDTO> ProductsWebReport([FromQuery] ProductsReportFilterDTO filters)
        {
            return await Service.GetProductsReportAsync(filters);
        }


        /// <summary>
        /// Path variant of the products report; the body is the same as the one above.
        /// </summary>
        [Route("products/user/{UserId}")]
        [HttpGet]
        public async Task<ProductsReportDTO> ProductsReportForUser([FromQuery] ProductsReportFilterDTO filters)
        {
            return await Service.GetProductsReportAsync(filters);
        }

        #endregion

        #region ProductsLog

        /// <summary>
        /// Product log report; the three routes that follow add operator and product segments and
        /// run the same call.
        /// </summary>
        [Route("productslog")]
        [HttpGet]
        public async Task<ProductsLogReportDTO> ProductsLogWebReport([FromQuery] ProductsLogReportFilterDTO filters)
        {
            return await Service.GetProductsLogReportAsync(filters);
        }


        /// <summary>
        /// The service method and filter type are the same as in the base products log action.
        /// </summary>
        [Route("productslog/product/{ProductId}")]
        [HttpGet]
        public async Task<ProductsLogReportDTO> ProductsLogReportForProduct(
            [FromQuery] ProductsLogReportFilterDTO filters)
        {
            return await Service.GetProductsLogReportAsync(filters);
        }


        /// <summary>
        /// Combines the product and operator segments; the body adds no handling of its own.
        /// </summary>
        [Route("productslog/product/{ProductId}/operator/{OperatorId}")]
        [HttpGet]
        public async Task<ProductsLogReportDTO> ProductsLogReportForProductAndOperator(
            [FromQuery] ProductsLogReportFilterDTO filters)
        {
            return await Service.GetProductsLogReportAsync(filters);
        }


        /// <summary>
        /// Operator-only path of the products log report.
        /// </summary>
        [Route("productslog/operator/{OperatorId}")]
        [HttpGet]
        public async Task<ProductsLogReportDTO> ProductsLogReportForOperator(
            [FromQuery] ProductsLogReportFilterDTO filters)
        {
            return await Service.GetProductsLogReportAsync(filters);
        }

        #endregion

        #region Stock

        /// <summary>
        /// Stock report, with no route variants.
        /// </summary>
        [Route("stock")]
        [HttpGet]
        public async Task<StockReportDTO> StockWebReport([FromQuery] StockReportFilterDTO filters)
        {
            return await Service.GetStockReportAsync(filters);
        }

        #endregion

        #region TransactionsLog

        /// <summary>
        /// Transactions log report; the three following routes nest operator, register and user
        /// segments in that order.
        /// </summary>
        [Route("transactionslog")]
        [HttpGet]
        public async Task<TransactionsLogReportDTO> TransactionsLogWebReport(
            [FromQuery] TransactionsLogReportFilterDTO filters)
        {
            return await Service.GetTransactionsLogReportAsync(filters);
        }


        [Route("transactionslog/operator/{OperatorId}")]
        [HttpGet]
        public async Task<TransactionsLogReportDTO> TransactionsLogReportForOperator(
            [FromQuery] TransactionsLogReportFilterDTO filters)
        {
            return await Service.GetTransactionsLogReportAsync(filters);
        }


        /// <summary>
        /// The segment order is fixed by the template, so a register segment is only reachable here
        /// after an operator segment.
        /// </summary>
        [Route("transactionslog/operator/{OperatorId}/register/{RegisterId}")]
        [HttpGet]
        public async Task<TransactionsLogReportDTO> TransactionsLogReportForOperatorAndRegister(
            [FromQuery] TransactionsLogReportFilterDTO filters)
        {
            return await Service.GetTransactionsLogReportAsync(filters);
        }


        /// <summary>
        /// The deepest transactions log path; its call is the same as the other three.
        /// </summary>
        [Route("transactionslog/operator/{OperatorId}/register/{RegisterId}/user/{UserId}")]
        [HttpGet]
        public async Task<TransactionsLogReportDTO> TransactionsLogReportForOperatorRegisterAndUser(
            [FromQuery] TransactionsLogReportFilterDTO filters)
        {
            return await Service.GetTransactionsLogReportAsync(filters);
        }

        #endregion

        #region ShiftsLog

        /// <summary>
        /// Shifts log report; operator and register variants follow with the same service call.
        /// </summary>
        [Route("shiftslog")]
        [HttpGet]
        public async Task<ShiftsLogReportDTO> ShiftsLogWebReport([FromQuery] ShiftsLogReportFilterDTO filters)
        {
            return await Service.GetShiftsLogReportAsync(filters);
        }


        [Route("shiftslog/operator/{OperatorId}")]
        [HttpGet]
        public async Task<ShiftsLogReportDTO> ShiftsLogReportForOperator([FromQuery] ShiftsLogReportFilterDTO filters)
        {
            return await Service.GetShiftsLogReportAsync(filters);
        }


        /// <summary>
        /// Both segments must be present for this template to match; otherwise one of the other
        /// shift log routes applies.
        /// </summary>
        [Route("shiftslog/operator/{OperatorId}/register/{RegisterId}")]
        [HttpGet]
        public async Task<ShiftsLogReportDTO> ShiftsLogReportForOperatorAndRegister(
            [FromQuery] ShiftsLogReportFilterDTO filters)
        {
            return await Service.GetShiftsLogReportAsync(filters);
        }


        [Route("shiftslog/register/{RegisterId}")]
        [HttpGet]
        public async Task<ShiftsLogReportDTO> ShiftsLogReportForRegister([FromQuery] ShiftsLogReportFilterDTO filters)
        {
            return await Service.GetShiftsLogReportAsync(filters);
        }

        #endregion

        #region Invoice

        /// <summary>
        /// Invoice log report; its variants mirror those of the shifts log.
        /// </summary>
        [Route("invoiceslog")]
        [HttpGet]
        public async Task<InvoicesLogReportDTO> InvoicesLogWebReport([FromQuery] InvoicesLogReportFilterDTO filters)
        {
            return await Service.GetInvoicesLogReportAsync(filters);
        }


        [Route("invoiceslog/operator/{OperatorId}")]
        [HttpGet]
        public async Task<InvoicesLogReportDTO> InvoicesLogReportForOperator(
            [FromQuery] InvoicesLogReportFilterDTO filters)
        {
            return await Service.GetInvoicesLogReportAsync(filters);
        }


        [Route("invoiceslog/operator/{OperatorId}/register/{RegisterId}")]
        [HttpGet]
        public async Task<InvoicesLogReportDTO> InvoicesLogReportForOperatorAndRegister(
            [FromQuery] InvoicesLogReportFilterDTO filters)
        {
            return await Service.GetInvoicesLogReportAsync(filters);
        }


        /// <summary>
        /// Register-only path of the invoice log report.
        /// </summary>
        [Route("invoiceslog/register/{RegisterId}")]
        [HttpGet]
        public async Task<InvoicesLogReportDTO> InvoicesLogReportForRegister(
            [FromQuery] InvoicesLogReportFilterDTO filters)
        {
            return await Service.GetInvoicesLogReportAsync(filters);
        }

        /// <summary>
        /// The single-invoice report uses its own filter type and service method, separate from the
        /// invoice log.
        /// </summary>
        [Route("invoice/{InvoiceId}")]
        [HttpGet]
        public async Task<InvoiceReportDTO> InvoiceWebReport([FromQuery] InvoiceReportFilterDTO filters)
        {
            return await Service.GetInvoiceReportAsync(filters);
        }

        #endregion

        #region Applications

        /// <summary>
        /// Report over all applications; the singular routes below return the per-application
        /// report type.
        /// </summary>
        [Route("applications")]
        [HttpGet]
        public async Task<ApplicationsReportDTO> ApplicationsWebReport([FromQuery] ApplicationsReportFilterDTO filters)
        {
            return await Service.GetApplicationsReportAsync(filters);
        }

        /// <summary>
        /// The application report requires the ApplicationId segment; the next action adds a user
        /// segment to it.
        /// </summary>
        [Route("application/{ApplicationId}")]
        [HttpGet]
        public async Task<ApplicationReportDTO> ApplicationWebReport([FromQuery] ApplicationReportFilterDTO filters)
        {
            return await Service.GetApplicationReportAsync(filters);
        }


        /// <summary>
        /// Same service call as the single-application action above.
        /// </summary>
        [Route("application/{ApplicationId}/user/{UserId}")]
        [HttpGet]
        public async Task<ApplicationReportDTO> ApplicationReportForApplicationAndUser(
            [FromQuery] ApplicationReportFilterDTO filters)
        {
            return await Service.GetApplicationReportAsync(filters);
        }

        #endregion

        #region OrdersLog

        /// <summary>
        /// Orders log report; all four order routes bind the same filter type and call the same
        /// service method.
        /// </summary>
        [Route("orderslog")]
        [HttpGet]
        public async Task<OrdersLogReportDTO> OrdersLogWebReport([FromQuery] OrdersReportFilterDTO filters)
        {
            return await Service.GetOrdersLogReportAsync(filters);
        }

        [Route("orderslog/operator/{OperatorId}")]
        [HttpGet]
        public async Task<OrdersLogReportDTO> OrdersLogReportForOperator([FromQuery] OrdersReportFilterDTO filters)
        {
            return await Service.GetOrdersLogReportAsync(filters);
        }


        /// <summary>
        /// Operator and user segments together; the body adds no handling of its own.
        /// </summary>
        [Route("orderslog/operator/{OperatorId}/user/{UserId}")]
        [HttpGet]
        public async Task<OrdersLogReportDTO> OrdersLogReportForOperatorAndUser([FromQuery] OrdersReportFilterDTO filters)
        {
            return await Service.GetOrdersLogReportAsync(filters);
        }


        [Route("orderslog/user/{UserId}")]
        [HttpGet]
        public async Task<OrdersLogReportDTO> OrdersLogReportForUser([FromQuery] OrdersReportFilterDTO filters)
        {
            return await Service.GetOrdersLogReportAsync(filters);
        }

        #endregion

        #region SessionsLog

        /// <summary>
        /// Sessions log report; the variants nest operator, user and host segments.
        /// </summary>
        [Route("sessionslog")]
        [HttpGet]
        public async Task<SessionsLogReportDTO> SessionsLogWebReport([FromQuery] SessionsLogReportFilterDTO filters)
        {
            return await Service.GetSessionsLogReportAsync(filters);
        }


        [Route("sessionslog/operator/{OperatorId}")]
        [HttpGet]
        public async Task<SessionsLogReportDTO> SessionsLogReportForOperator(
            [FromQuery] SessionsLogReportFilterDTO filters)
        {
            return await Service.GetSessionsLogReportAsync(filters);
        }


        [Route("sessionslog/operator/{OperatorId}/user/{UserId}")]
        [HttpGet]
        public async Task<SessionsLogReportDTO> SessionsLogReportForOperatorAndUser(
            [FromQuery] SessionsLogReportFilterDTO filters)
        {
            return await Service.GetSessionsLogReportAsync(filters);
        }


        /// <summary>
        /// The deepest sessions log route; its call is the same as the base action's.
        /// </summary>
        [Route("sessionslog/operator/{OperatorId}/user/{UserId}/host/{HostId}")]
        [HttpGet]
        public async Task<SessionsLogReportDTO> SessionsLogReportForOperatorUserAndHost(
            [FromQuery] SessionsLogReportFilterDTO filters)
        {
            return await Service.GetSessionsLogReportAsync(filters);
        }

        #endregion

        #region User

        /// <summary>
        /// Binds the smaller base filter from the query string and builds the full filter type that
        /// the service method takes.
        /// </summary>
        [Route("user/{UserId}")]
        [HttpGet]
        public async Task<UserReportDTO> UserWebReport([FromQuery] UserReportFilterBaseDTO filters)
        {
            // Only UserId, DateFrom and DateTo are carried into the filter the service receives;
            // the alias at the top of the file picks the Users reporting namespace for this type.
            UserReportFilterDTO userReportFilterDTO = new UserReportFilterDTO
            {
                UserId = filters.UserId,
                DateFrom = filters.DateFrom,
                DateTo = filters.DateTo
            };

            // The service gets the newly built filter, not the bound one.
            return await Service.GetUserReportAsync(userReportFilterDTO);
        }


        /// <summary>
        /// TopUsersNumber comes from the route template, the rest of the filter from the query
        /// string.
        /// </summary>
        [Route("topusers/{TopUsersNumber}")]
        [HttpGet]
        public async Task<TopUsersReportDTO> TopUsersWebReport([FromQuery] TopUsersReportFilterDTO filters)
        {
            return await Service.GetTopUsersReportAsync(filters);
        }

        #endregion

        #region Applications

        /// <summary>
        /// License report over all applications; the next route narrows it by application segment
        /// and makes the same call.
        /// </summary>
        [Route("licenses")]
        [HttpGet]
        public async Task<LicensesReportDTO> LicensesWebReport([FromQuery] LicensesReportFilterDTO filters)
        {
            return await Service.GetLicensesReportAsync(filters);
        }


        [Route("licenses/application/{ApplicationId}")]
        [HttpGet]
        public async Task<LicensesReportDTO> LicensesReportForApplication([FromQuery] LicensesReportFilterDTO filters)
        {
            return await Service.GetLicensesReportAsync(filters);
        }

        /// <summary>
        /// The single-license report has its own filter type and service method.
        /// </summary>
        [Route("license/{LicenseId}")]
        [HttpGet]
        public async Task<LicenseReportDTO> LicenseWebReport([FromQuery] LicenseReportFilterDTO filters)
        {
            return await Service.GetLicenseReportAsync(filters);
        }

        #endregion

        #region ZLog

        /// <summary>
        /// Z log report, with no route variants.
        /// </summary>
        [Route("zlog")]
        [HttpGet]
        public async Task<ZLogReportDTO> ZLogWebReport([FromQuery] ZLogReportFilterDTO filters)
        {
            return await Service.GetZLogReportAsync(filters);
        }

        /// <summary>
        /// The Z report uses its own filter and service method, distinct from the Z log.
        /// </summary>
        [Route("z")]
        [HttpGet]
        public async Task<ZReportDTO> ZWebReport([FromQuery] ZReportFilterDTO filters)
        {
            return await Service.GetZReportAsync(filters);
        }

        #endregion

        #region AssetsLog

        /// <summary>
        /// Assets log report; the three routes that follow add asset type and asset segments.
        /// </summary>
        [Route("assetslog")]
        [HttpGet]
        public async Task<AssetsLogReportDTO> AssetsLogWebReport([FromQuery] AssetsLogReportFilterDTO filters)
        {
            return await Service.GetAssetsLogReportAsync(filters);
        }

        [Route("assetslog/assettype/{AssetTypeId}")]
        [HttpGet]
        public async Task<AssetsLogReportDTO> AssetsLogReportByAssetType([FromQuery] AssetsLogReportFilterDTO filters)
        {
            return await Service.GetAssetsLogReportAsync(filters);
        }

        /// <summary>
        /// Asset type and asset segments together; the body is the same as in the other asset log
        /// actions.
        /// </summary>
        [Route("assetslog/assettype/{AssetTypeId}/asset/{AssetId}")]
        [HttpGet]
        public async Task<AssetsLogReportDTO> AssetsLogReportByAssetTypeAndAsset([FromQuery] AssetsLogReportFilterDTO filters)
        {
            return await Service.GetAssetsLogReportAsync(filters);
        }

        /// <summary>
        /// Asset-only path of the assets log report, and the last action of the controller.
        /// </summary>
        [Route("assetslog/asset/{AssetId}")]
        [HttpGet]
        public async Task<AssetsLogReportDTO> AssetsLogReportByAsset([FromQuery] AssetsLogReportFilterDTO filters)
        {
            return await Service.GetAssetsLogReportAsync(filters);
        }

        #endregion

        #endregion

        #endregion
    }
}
