/*
 * Creates payments with their linked deposit or points transaction, and creates and lists loyalty
 * point transactions. CreatePaymentAsync checks the amounts, looks up the user and payment method,
 * can stamp the register and shift, and picks the linked transaction by casting the payment method
 * id to PaymentMethodType before saving through the caller's context. GetPointTransactionsAsync
 * builds a filtered query over point transactions, pages it by cursor and maps each row to a
 * model.
 */
using Gizmo.Server;
using System;
using System.Threading;
using System.Threading.Tasks;
using Gizmo.Web.Api.Models;
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Gizmo.DAL.Contexts;
using System.Linq;
using Gizmo.Server.Exceptions;
using SharedLib;
using Microsoft.EntityFrameworkCore;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.Hosting;

namespace ServerService {
    public partial class Service :
        IApplicationExecutablesRepository,
        IProductsRepository,
        IHostedService,
        IGizmoService,
        IHostService,
        IGizmoServiceLog,
        ILicenseManagmentService, IConfigurableService, IUserService,
        IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService,
        IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService,
        IDatabaseLogService, IDatabaseTransactionsService {

        public async Task<Payment> CreatePaymentAsync(int userId, int paymentMethodId, decimal amount, decimal amountReceived, DefaultDbContext cx, CancellationToken ct, bool ensureShift = false) {
            ThrowIfContextIsNull(cx);
            // Zero and negative amounts both raise the AmountIsZero code.
            if(amount <= 0)
                throw new PaymentException(PaymentExceptionErrorCode.AmountIsZero, paymentMethodId);

            // The amount received must cover the amount; for example, 10 due with 8 received
            // throws, while 10 due with 12 received passes.
            if(amountReceived < amount)
                throw new PaymentException(PaymentExceptionErrorCode.InsufficientInAmountReceived, paymentMethodId);

            await cx.DemandFindAsync<UserMember>(userId, ct);
            await cx.DemandFindAsync<PaymentMethod>(paymentMethodId, ct);

            var payment = new Payment {
                UserId = userId,
                PaymentMethodId = paymentMethodId,
                Amount = amount,
                AmountReceived = amountReceived,
            };

            // EnsureRegisterAndShift returns a pair: Item1 is the register id and Item2 is the
            // shift id.
            if(ensureShift) {
                var ensureShiftResult = EnsureRegisterAndShift(cx);
                payment.ShiftId = ensureShiftResult.Item2;
                payment.RegisterId = ensureShiftResult.Item1;
            }

            // The payment method id is read directly as an enum value. Ids that match neither
            // Deposit nor Points take the default branch and get no linked transaction.
            var paymentMethodType = (PaymentMethodType)payment.PaymentMethodId;

            switch(paymentMethodType) {
                case PaymentMethodType.Deposit: {
                        payment.DepositTransaction = await DepositTransactionAsync(userId, amount, DepositTransactionType.Credit, cx, true, ensureShift, false, ct);
                        break;
                    }
                case PaymentMethodType.Points: {
                        // Casting the decimal to int drops the fraction, so an amount of 12.75
                        // becomes 12 points.
                        payment.PointTransaction = await PointsTransactionAsync(userId, (int)amount, LoyalityPointsTransactionType.Debit, cx, true, ensureShift, ct);
                        break;
                    }
                default: {
                        //do nothing
                        break;
                    }
            }

            cx.Payments.Add(payment);

            // SaveChangesAsync saves every pending change tracked by the caller's context, not
            // only this payment.
            await cx.SaveChangesAsync(ct);

            return payment;
        }

        public async Task<CreateResult> CreatePointTransactionAsync(PointTransactionModelCreate pointTransaction, CancellationToken ct) {
            // Uses the overload that takes no context and returns only the new transaction's id.
            var pt = await PointsTransactionAsync(pointTransaction.UserId, pointTransaction.Amount, pointTransaction.Type, ct);
            return new CreateResult { Id = pt.Id };
        }

        public async Task<PagedList<PointTransactionModel>> GetPointTransactionsAsync(PointTransactionFilter filter, CancellationToken ct) {
            // The context is disposed when the method returns, so paging and mapping must finish
            // before then.
            using var cx = GetDbNonProxyContext();

            var query = cx.PointsTransaction.AsQueryable();
            // Each filter is applied only when set, and all set filters must match. Both date
            // bounds are inclusive.
            if(filter.DateFrom != null)
                query = query.Where(a => a.CreatedTime >= filter.DateFrom.Value);
            if(filter.DateTo != null)
                query = query.Where(a => a.CreatedTime <= filter.DateTo.Value);
            if(filter.UserId != null)
                query = query.Where(a => a.UserId == filter.UserId.Value);
            if(filter.Type != null)
                query = query.Where(a => (int)a.Type == (int)(LoyalityPointsTransactionType)filter.Type.Value);

            var paginated = await Pagination.PaginateAsync<PointTransaction, PointTransactionModel>(query, filter, ct);

            // CreatedTime maps to Date and CreatedById maps to OperatorId. The other fields copy
            // across by name.
            var pagedModels = paginated.Data.Select(pt => new PointTransactionModel() { Id = pt.Id, Amount = pt.Amount, Balance = pt.Balance, Date = pt.CreatedTime, IsVoided = pt.IsVoided, OperatorId = pt.CreatedById, RegisterId = pt.RegisterId, ShiftId = pt.ShiftId, Type = pt.Type, UserId = pt.UserId }).ToList();

            // The cursors from the paged entity query are passed through unchanged so callers can
            // fetch the neighbouring pages.
            return new PagedList<PointTransactionModel>(pagedModels) { PrevCursor = paginated.PrevCursor, NextCursor = paginated.NextCursor };
        }
    }
}
