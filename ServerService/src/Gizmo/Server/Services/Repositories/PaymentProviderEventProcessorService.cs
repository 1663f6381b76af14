/*
 * Checks and applies payment provider events against stored payment intents. ValidatePaymentAsync
 * reports whether an intent exists and is still New. PaymentEventProcessAsync checks existence,
 * state and amount, then re-reads the state inside a serializable transaction, records a deposit
 * transaction for completed deposit intents and stores the new state and provider transaction
 * details. Context events are held until after the commit and raised then, followed by a real-time
 * message to the intent's user. Both methods log exceptions and return an error result instead of
 * throwing.
 */
using SharedLib;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.PaymentProviders;
using Gizmo.PaymentProviders.Models;
using Gizmo.Web.Api.Messaging;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

using System;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories;

[Register(typeof(IPaymentProviderEventProcessor))]
public sealed class PaymentProviderEventProcessorService : IPaymentProviderEventProcessor
{
    private readonly IGizmoDbContextProviderConcrete _dbContextProvider;
    private readonly IDatabaseTransactionsService _databaseTransactionsService;
    private readonly ILogger<PaymentProviderEventProcessorService> _logger;
    private readonly IRealTimeEventsService _realTimeEventsService;
    public PaymentProviderEventProcessorService(
        IGizmoDbContextProviderConcrete dbContextProvider,
        IDatabaseTransactionsService databaseTransactionsService,
        IRealTimeEventsService realTimeEventsService,
        ILogger<PaymentProviderEventProcessorService> logger)
    {
        _dbContextProvider = dbContextProvider;
        _databaseTransactionsService = databaseTransactionsService;
        _realTimeEventsService = realTimeEventsService;
        _logger = logger;
    }

    /// <summary>
    /// Maps the stored intent to a result: missing gives InvalidPayment, New gives ValidPayment,
    /// Completed gives AlreadyProcessed (both with the amount), and any other state gives
    /// PaymentError with the amount. An exception gives PaymentError without an amount.
    /// </summary>
    public async Task<PaymentValidationResult> ValidatePaymentAsync(Guid paymentIntentId, CancellationToken cToken = default)
    {
        try
        {
            using DefaultDbContext cx = _dbContextProvider.GetDbNonProxyContext();

            // SingleOrDefaultAsync throws if more than one intent shares the GUID, and that
            // exception lands in the catch below.
            PaymentIntent? paymentIntent = await cx.PaymentIntents.SingleOrDefaultAsync(x => x.Guid == paymentIntentId, cToken);

            if (paymentIntent is null)
                return new PaymentValidationResult(PaymentValidationResultState.InvalidPayment);

            return paymentIntent.State switch
            {
                PaymentIntentState.New => new PaymentValidationResult(PaymentValidationResultState.ValidPayment, paymentIntent.Amount),
                PaymentIntentState.Completed => new PaymentValidationResult(PaymentValidationResultState.AlreadyProcessed, paymentIntent.Amount),
                _ => new PaymentValidationResult(PaymentValidationResultState.PaymentError, paymentIntent.Amount, "Payment exists but is in invalid state."),
            };
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to validate payment intent: {paymentIntent}", paymentIntentId);
            return new PaymentValidationResult(PaymentValidationResultState.PaymentError, Message: "Failed to validate payment intent.");
        }
    }
    /// <summary>
    /// Returns PaymentNotFound, PaymentAlreadyCompleted or PaymentAmountInvalid without writing
    /// anything, Success after a committed save, and InvalidState for any exception, including
    /// cancellation or a missing payment method.
    /// </summary>
    public async Task<PaymentEventProcessResult> PaymentEventProcessAsync(PaymentEvent paymentEvent, CancellationToken cancellationToken)
    {
        try
        {
            using DefaultDbContext cx = _dbContextProvider.GetDbNonProxyContext();
            PaymentIntent? paymentIntent = await cx.PaymentIntents.SingleOrDefaultAsync(intent => intent.Guid == paymentEvent.PaymentIntent, cancellationToken);

            if (paymentIntent is null)
                return PaymentEventProcessResult.PaymentNotFound;

            // Failed intents are reported as PaymentAlreadyCompleted too, because any state other
            // than New is final here.
            if (paymentIntent.State != PaymentIntentState.New)
                return PaymentEventProcessResult.PaymentAlreadyCompleted;

            // Exact decimal comparison. For example, an intent of 10.00 and an event of 9.99
            // leaves the intent untouched.
            if (paymentIntent.Amount != paymentEvent.Amount)
                return PaymentEventProcessResult.PaymentAmountInvalid;

            // try to get payment method that is allowed to create fiscal receipts
            bool isFiscal = await cx.PaymentMethods
                .Where(paymentMethod => paymentMethod.Id == paymentIntent.PaymentMethodId)
                .Select(paymentMethod => paymentMethod.Options.HasFlag(SharedLib.PaymentMethodOptionType.CreateFiscalReceipt))
                .SingleAsync(cancellationToken);

            // While caching is on, events the context raises during the save are held, so they go
            // out only through RaiseEventCache after the commit.
            cx.IsEventsCached = true;  // start events cache
            // Serializable isolation makes the state re-read below conflict with a concurrent
            // request processing the same intent.
            using (var transaction = cx.Database.BeginTransaction(System.Data.IsolationLevel.Serializable))
            {
                // Read the state again under the transaction's locks, so an intent that another
                // request has completed in the meantime is not applied a second time.
                PaymentIntentState currentState = await cx.PaymentIntents
                    .Where(intent => intent.Guid == paymentEvent.PaymentIntent)
                    .Select(intent => intent.State)
                    .SingleAsync(cancellationToken);

                // Returning here disposes the transaction without committing it.
                if (currentState != PaymentIntentState.New)
                    return PaymentEventProcessResult.PaymentAlreadyCompleted;
                // Only a Completed event on a deposit intent creates a deposit transaction. Other
                // intent types, and failed events, only get the state change below.
                if (paymentEvent.Type == PaymentEventType.Completed)
                {
                    // Update payment intent transaction and state
                    if (paymentIntent is PaymentIntentDeposit paymentIntentDeposit)
                    {
                        // transaction of the payment intent
                        var depositPayment = await _databaseTransactionsService.DepositPaymentTransactionAsync(cx, paymentIntent.UserId, paymentIntent.Amount, paymentIntent.PaymentMethodId, isFiscal, null, null, cancellationToken);

                        // update transaction id for the payment intent
                        paymentIntentDeposit.DepositPaymentId = depositPayment.Id;
                        // Flags the column explicitly so the save below writes it even if the
                        // context did not detect the change itself.
                        cx.Entry(paymentIntentDeposit).Property(x => x.DepositPaymentId).IsModified = true;
                    }
                }

                // Any event type other than Completed marks the intent Failed.
                paymentIntent.State = paymentEvent.Type == PaymentEventType.Completed ? PaymentIntentState.Completed : PaymentIntentState.Failed;
                paymentIntent.TransactionId = paymentEvent.TransactionId;
                paymentIntent.TransactionTime = paymentEvent.TransactionTime;

                // log payment intent state change
                cx.Entry(paymentIntent).Property(x => x.State).IsModified = true;
                cx.Entry(paymentIntent).Property(x => x.TransactionId).IsModified = true;
                cx.Entry(paymentIntent).Property(x => x.TransactionTime).IsModified = true;

                // Saves before committing. If either step throws, disposing the transaction rolls
                // back the deposit and the state change.
                await cx.SaveChangesAsync(cancellationToken);
                transaction.Commit();
            }

            // events buffer
            cx.RaiseEventCache();

            // send message to the user
            await _realTimeEventsService.WriteAsync(new PaymentIntentCompletedEventMessage
            {
                Intent = paymentIntent.Guid,
                UserId = paymentIntent.UserId
            },
            cancellationToken);

            // Success is also returned for a Failed event once its state has been stored.
            return PaymentEventProcessResult.Success;
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed processing payment for Service: {eventType}, Intent identifier: {identifier}",
                paymentEvent.Type, paymentEvent.PaymentIntent);
            // The caller only sees InvalidState. The detail is kept in the log.
            return PaymentEventProcessResult.InvalidState;
        }
    }

    private ILogger<PaymentProviderEventProcessorService> Logger => _logger;
}
