#nullable enable
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Gizmo.PaymentProviders;

/// <summary>
/// Provides a base class for payment providers.
/// </summary>
/// <typeparam name="TOptions">Options that are required to use the provider</typeparam>
public abstract class PaymentProviderBase<TOptions> : IPaymentProvider
    where TOptions : class
{
    /// <summary>
    /// Creates a new instance of <see cref="PaymentProviderBase{TOptions}"/>
    /// </summary>
    /// <param name="options"></param>
    /// <param name="paymentProcessor"></param>
    /// <param name="logger"></param>
    public PaymentProviderBase(IOptionsMonitor<TOptions> options,
        IPaymentProviderEventProcessor paymentProcessor, ILogger logger)
    {
        Options = options;
        PaymentProcessor = paymentProcessor;
        Logger = logger;
    }

    /// <summary>
    /// Options that are required to use the provider
    /// </summary>
    protected IOptionsMonitor<TOptions> Options { get; init; }

    /// <summary>
    /// Provides logging for the intance
    /// </summary>
    protected ILogger Logger { get; init; }

    /// <summary>
    /// Provides for processing payment events.
    /// </summary>
    protected IPaymentProviderEventProcessor PaymentProcessor { get; init; }

    /// <summary>
    /// Creates a new payment for the speicifed <see cref="PaymentProviderRequestCreateParameters"/>
    /// </summary>
    /// <param name="parameters"></param>
    /// <param name="cancellationToken"></param>
    /// <returns>A <typeparamref name="Task"/> representing the result of this request</returns>
    public abstract Task<PaymentProviderRequestCreateResult> CreateAsync(PaymentProviderRequestCreateParameters parameters, CancellationToken cancellationToken);

    /// <summary>
    /// Handles a provider callback during user checkout
    /// </summary>
    /// <param name="context"></param>
    /// <returns></returns>
    public abstract Task<IActionResult> HandleCallbackAsync(HttpContext context);

    /// <summary>
    /// Creates a result type for the provider.
    /// </summary>
    /// <param name="processResult"></param>
    /// <returns>An <see cref="IActionResult"/></returns>
    protected IActionResult CreateResult(PaymentEventProcessResult processResult)
    {
        // Only InvalidState (a processing error) maps to a failure status; every other result, including non-success
        // outcomes, is acknowledged as received.
        if (processResult == PaymentEventProcessResult.InvalidState)
        {
            return FailResult();
        }

        // This constructs the MVC OkResult type directly, so an override of OkResult() in a
        // derived class does not change this response.
        return new OkResult();
    }

    /// <summary>
    /// Produces an ActionResult for a generic failure response
    /// </summary>
    /// <returns></returns>
    protected virtual IActionResult FailResult()
    {
        // A 500 response is the only failure status produced here; derived providers can override
        // this to shape the failure reply.
        return new StatusCodeResult(500);
    }

    /// <summary>
    /// Handles the result that tells the provider that the request was processed.
    /// </summary>
    /// <returns></returns>
    protected virtual IActionResult OkResult()
    {
        // Callback handlers return this for rejected or unusable notifications too, so the
        // provider gets an acknowledgement rather than an error status.
        return new OkResult();
    }

    /// <summary>
    /// Processes a payment event
    /// </summary>
    /// <param name="paymentEvent"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    protected virtual async Task<PaymentEventProcessResult> PaymentEventProcessAsync(PaymentEvent paymentEvent, CancellationToken cancellationToken = default)
    {
        // The processor result is passed back unchanged; logging here only records it and never
        // alters it.
        var result = await PaymentProcessor.PaymentEventProcessAsync(paymentEvent, cancellationToken);
        // Any result other than Success is logged as a warning, including outcomes that
        // CreateResult still acknowledges with a 200.
        if (result != PaymentEventProcessResult.Success)
        {
            Logger.LogWarning("Payment intent {intent} processing failed with {result}",
                paymentEvent.PaymentIntent,
                result);
        }
        else
        {
            Logger.LogTrace("Payment intent {intent} processed successfully.",
                paymentEvent.PaymentIntent);
        }

        return result;
    }

    /// <summary>
    /// Handles a payment event
    /// </summary>
    /// <param name="paymentEvent"></param>
    /// <returns></returns>
    protected virtual async Task<IActionResult> HandlePaymentEventAsync(PaymentEvent paymentEvent)
    {
        // No cancellation token is passed, so event processing runs with the default token and
        // cannot be cancelled from the request.
        var result = await PaymentEventProcessAsync(paymentEvent);
        return CreateResult(result);
    }
}
