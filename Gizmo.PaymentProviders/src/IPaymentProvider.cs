using Gizmo.PaymentProviders.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;

namespace Gizmo.PaymentProviders;

/// <summary>
/// Online payment gateway: creates a payment for an intent and handles the gateway's callback.
/// </summary>
public interface IPaymentProvider : IProvider
{
    Task<PaymentProviderRequestCreateResult> CreateAsync(PaymentProviderRequestCreateParameters parameters, CancellationToken cancellationToken);

    Task<IActionResult> HandleCallbackAsync(HttpContext context);
}

public interface IStripePaymentProvider : IPaymentProvider
{
}

public interface ITinkoffPaymentProvider : IPaymentProvider
{
}

public interface ICloudPaymentsProvider : IPaymentProvider
{
}

public interface IPaySelectionProvider : IPaymentProvider
{
}

public interface IOPayPaymentProvider : IPaymentProvider
{
}

public interface IKaspiPaymentProvider : IPaymentProvider
{
}

public interface IClickPaymentProvider : IPaymentProvider
{
}

/// <summary>
/// Checks payment intents and applies the payment events the gateways report (the server implements it).
/// </summary>
public interface IPaymentProviderEventProcessor
{
    Task<PaymentValidationResult> ValidatePaymentAsync(Guid paymentIntentId, CancellationToken cToken = default);

    Task<PaymentEventProcessResult> PaymentEventProcessAsync(PaymentEvent paymentEvent, CancellationToken cancellationToken);
}
