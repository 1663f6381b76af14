/*
 * Creates Stripe Checkout sessions and turns Stripe webhook events into payment events.
 * CreateAsync first checks that at least one webhook endpoint exists. It then creates a one-item
 * session whose ClientReferenceId carries the payment intent GUID. HandleCallbackAsync verifies
 * the event with the webhook secret and reads that GUID back. It maps checkout session event types
 * to Completed, Failed or Expired before passing the event to the base class. Unusable callbacks
 * are acknowledged with 200 OK.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Stripe;
using Stripe.Checkout;

namespace Gizmo.PaymentProviders;

/// <summary>
/// Stipe payment provider
/// </summary>
[Name("Stripe", "STRIPE_PAYMENT_PROVIDER_NAME")]
[ExtendedDescription("Stripe payment provider", "STRIPE_PAYMENT_PROVIDER_DESCRIPTION")]
[StoreOptionsType(typeof(StripePaymentProviderOptions))]
[System.Runtime.InteropServices.Guid(ProviderGuids.Stripe)]
public class StripePaymentProvider : PaymentProviderBase<StripePaymentProviderOptions>, IStripePaymentProvider
{
    /// <summary>
    /// Options that manage how this provider creates <see cref="Session"/>
    /// </summary>
    private static readonly SessionLineItemAdjustableQuantityOptions DEFAULT_QUANTITY_OPTIONS = new()
    {
        Enabled = false,
    };

    /// <summary>
    /// WebHookSecretKey is read through CurrentValue on each callback, so a rotated secret applies
    /// to the next webhook.
    /// </summary>
    private readonly IOptionsMonitor<StripePaymentProviderOptions> _options;
    /// <summary>
    /// Stripe services are resolved from here on every CreateAsync call; GetRequiredService throws
    /// if WebhookEndpointService or SessionService is not registered.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;

    /// <summary>
    /// Creates a new instance of <see cref="StripePaymentProvider"/>
    /// </summary>
    /// <param name="options"></param>
    /// <param name="paymentProcessor"></param>
    /// <param name="logger"></param>
    public StripePaymentProvider(IOptionsMonitor<StripePaymentProviderOptions> options,
        IPaymentProviderEventProcessor paymentProcessor,
        ILogger<StripePaymentProvider> logger,
        IServiceProvider serviceProvider)
        : base(options, paymentProcessor, logger)
    {
        _serviceProvider = serviceProvider;
        _options = options;
    }

    /// <inheritdoc />
    public override async Task<PaymentProviderRequestCreateResult> CreateAsync(PaymentProviderRequestCreateParameters parameters, CancellationToken cancellationToken)
    {
        try
        {
            // The list only answers whether any endpoint exists, so a small page is enough.
            var listOptions = new WebhookEndpointListOptions
            {
                Limit = 3,
            };

            var webhookEndpointService = _serviceProvider.GetRequiredService<WebhookEndpointService>();

            var webhookResult = await webhookEndpointService.ListAsync(listOptions, cancellationToken: cancellationToken);
            // Any registered endpoint passes; its URL and enabled events are not inspected.
            if (!webhookResult.Any())
            {
                Logger.LogError("The Stripe webhook endpoint is not registered.");
                return new PaymentProviderRequestCreateResult
                {
                    StatusMessage = "The Stripe webhook endpoint is not registered.",
                    StatusCode = PaymentProviderRequestCreateStatusCode.Error
                };
            }

            var sessionService = _serviceProvider.GetRequiredService<SessionService>();
            var session = await sessionService.CreateAsync(new SessionCreateOptions
            {
                ClientReferenceId = parameters.PaymentIntent.ToString(),
                SuccessUrl = parameters.SuccessUrl,
                CancelUrl = parameters.CancelUrl,
                LineItems = new List<SessionLineItemOptions>
                {
                    new()
                    {
                        // A single static instance is shared by every session; it stops the
                        // customer from changing the quantity of 1.
                        AdjustableQuantity = DEFAULT_QUANTITY_OPTIONS,
                        Quantity = 1,
                        PriceData = new SessionLineItemPriceDataOptions
                        {
                            Currency = parameters.Currency,
                            UnitAmountDecimal = parameters.Amount * 100,
                            ProductData = new SessionLineItemPriceDataProductDataOptions
                            {
                                Name = "Deposit payment",
                                Description = parameters.Description
                            }
                        }
                    }
                },
                CustomerEmail = parameters.CustomerEmail,
                Mode = "payment",
                PaymentIntentData = new SessionPaymentIntentDataOptions
                {
                    Metadata = parameters.MetaData,
                }
            }, cancellationToken: cancellationToken);

            // session.Url is passed through as the payment URL; the QR code encodes the same URL,
            // or an empty string if it is null.
            return new PaymentProviderRequestCreateResult
            {
                PaymentUrl = session.Url,
                StatusCode = PaymentProviderRequestCreateStatusCode.Success,
                QrImage = parameters.GenerateUrlQRCode ? QrGenerator.GetBase64QrImage(session?.Url ?? string.Empty) : null
            };
        }
        catch (StripeException ex)
        {
            // Only StripeException is turned into an error result; other exceptions, including a
            // failed service resolution, propagate to the caller.
            Logger.LogError(ex, "Failed to create payment request.");
			
            return new PaymentProviderRequestCreateResult
            {
                ProviderStatusMessage = ex.Message,
                ProviderStatusCode = ex.StripeError?.Code,
                StatusCode = PaymentProviderRequestCreateStatusCode.Error
            };
        }

    }

    /// <inheritdoc />
    public override async Task<IActionResult> HandleCallbackAsync(HttpContext context)
    {
        // A missing signature header is acknowledged with 200 so the request stops here without
        // processing.
        if (!context.Request.Headers.TryGetValue("Stripe-Signature", out var stripeSignature))
        {
            Logger.LogError("Stripe signature not present in request headers.");
            return OkResult();
        }

        Event? parsedEvent = null;

        try
        {
            var json = await new StreamReader(context.Request.Body).ReadToEndAsync();
            // ConstructEvent checks the signature and its timestamp tolerance against the raw body
            // and throws StripeException on a mismatch. For that reason the body must be read
            // unmodified.
            parsedEvent = EventUtility.ConstructEvent(json, stripeSignature, _options.CurrentValue.WebHookSecretKey);
        }
        catch (StripeException ex)
        {
            Logger.LogError(ex, "Failed to create stripe event.");
            return OkResult();
        }

        // Only events whose data object is a Checkout Session are handled; any other object type
        // is acknowledged and ignored.
        if (parsedEvent?.Data.Object is not Session session)
        {
            Logger.LogWarning("Invalid data object returned.");
            return OkResult();
        }

        // ClientReferenceId holds the GUID that CreateAsync set from PaymentIntent.
        if (!Guid.TryParse(session.ClientReferenceId, out var paymentIntentId))
        {
            Logger.LogWarning("Payment intent not provided.");
            return OkResult();
        }

        PaymentEventType eventType;
        switch (parsedEvent.Type)
        {
            case "checkout.session.completed":
                // A completed session that is not yet paid, as with delayed payment methods,
                // produces no event. Its outcome arrives later as async_payment_succeeded or
                // async_payment_failed.
                if (!string.Equals(session.PaymentStatus, "paid", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.LogInformation("Checkout session completed with payment status {status}.", session.PaymentStatus);
                    return OkResult();
                }
                eventType = PaymentEventType.Completed;
                break;

            case "checkout.session.async_payment_succeeded":
                eventType = PaymentEventType.Completed;
                break;

            case "checkout.session.async_payment_failed":
                eventType = PaymentEventType.Failed;
                break;

            case "checkout.session.expired":
                eventType = PaymentEventType.Expired;
                break;

            default:
                Logger.LogWarning("Unhandled Stripe event type {type}.", parsedEvent.Type);
                return OkResult();
        }

        // AmountTotal is in hundredths, so 1234 becomes 12.34m; a null total gives 0. Currency is
        // uppercased, so "usd" becomes "USD".
        var evt = new PaymentEvent
        {
            Amount = (session.AmountTotal ?? 0) / 100m,
            Currency = session.Currency.ToUpperInvariant(),
            Type = eventType,
            MetaData = session.Metadata,
            PaymentIntent = paymentIntentId,
            Provider = ProviderGuids.StripeGuid,
            TransactionId = session.PaymentIntentId,
            TransactionTime = parsedEvent.Created,
        };

        // The base class answers 500 only when processing returns InvalidState.
        var result = await HandlePaymentEventAsync(evt);
        return result;
    }
}
