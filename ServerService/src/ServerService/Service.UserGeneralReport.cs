/*
 * Computes a report of one customer's totals for the partial Service class, using a fresh
 * non-proxy database context. The user row is filtered by id and projected, and each total is
 * computed as a subquery over that user's deposits, points, sessions and invoice lines.
 */
using Gizmo.DAL.Contexts;
using SharedLib;
using Gizmo.DAL.Entities;
using System;
using PointTransactionType = SharedLib.LoyalityPointsTransactionType;
using System.Linq;
using Gizmo.Shared;
using Gizmo.Web.Api.Models;

namespace ServerService
{
    public partial class Service : IGizmoService
    {
        /// <summary>
        /// Builds one customer's totals in a single query. An empty sum is 0, so a customer with
        /// no deposits, points, sessions or invoice lines gets zero.
        /// </summary>
        public UserGeneralReport UserGeneralReportGet(int userId)
        {
            // The using declaration disposes the context when the method returns, which is after
            // First has run the query.
            using var dbContext = GetDbNonProxyContext();

            // This call runs before the report query, and its return value is discarded.
            dbContext.DemandFind<UserMember>(userId);

            // TotalDeposits also adds refunds on this user's payments whose refund method is -3
            // and whose payment method is not -3. TotalSpent keeps non-voided lines that match no
            // bundle product line by Id, while TotalProductSpent keeps bundle lines. For example,
            // a session line of 10, a bundle line of 20 and a voided line of 5 give TotalSpent 10
            // and TotalProductSpent 20.
            return dbContext.UsersMember.Where(user => user.Id == userId)
                .Select(user => new UserGeneralReport
                {
                    UserId = user.Id,
                    Created = user.CreatedTime,

                    TotalDeposits = user.Deposits.Where(tr => tr.Type == DepositTransactionType.Deposit).Select(tr => tr.Amount).Sum()
                    + dbContext.Refunds.Where(refund => refund.Payment.UserId == user.Id && refund.RefundMethodId == -3 && refund.Payment.PaymentMethodId != -3).Select(a => a.Amount).Sum(),
                    TotalWitdrawals = user.Deposits.Where(tr => tr.Type == DepositTransactionType.Withdraw).Select(tr => tr.Amount).Sum(),
                    TotalPoints = user.LoayalityPoints.Where(tr => tr.Type == PointTransactionType.Loaded).Select(tr => tr.Amount).Sum(),
                    TotalPointsRedeemed = user.LoayalityPoints.Where(tr => tr.Type == PointTransactionType.Redeemed).Select(tr => tr.Amount).Sum(),

                    TotalSessionTime = user.UserSessions.Select(session => session.Span).Sum(),

                    TotalSpent = user.InvoiceLines.Where(il => !il.IsVoided && dbContext.InvoiceLineProduct.Where(a => a.Id == il.Id && a.Product is ProductBundle).Count() == 0).Select(il => il.Total).Sum(),

                    TotalProductSpent = user.InvoiceLines.OfType<InvoiceLineProduct>().Where(il => !il.IsVoided).Select(il => il.Total).Sum(),
                    TotalSessionSpent = user.InvoiceLines.OfType<InvoiceLineSession>().Where(il => !il.IsVoided).Select(il => il.Total).Sum(),
                    TotalTimeProductSpent = user.InvoiceLines.OfType<InvoiceLineTime>().Where(il => !il.IsVoided).Select(il => il.Total).Sum(),
                    TotalFixedTimeSpent = user.InvoiceLines.OfType<InvoiceLineTimeFixed>().Where(il => !il.IsVoided).Select(il => il.Total).Sum(),

                    TotalSessions = user.UserSessions.Count,
                }).First();
        }
    }
}
