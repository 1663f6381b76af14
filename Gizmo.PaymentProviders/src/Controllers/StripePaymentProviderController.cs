using Microsoft.AspNetCore.Mvc;

namespace Gizmo.PaymentProviders.Controllers;

/// <summary>
/// Stripe endpoints under this route, hidden from API docs.
/// </summary>
[Route("/api/payments/stripe")]
[ApiExplorerSettings(IgnoreApi = true)]
public sealed class StripePaymentProviderController : PaymentProviderControllerBase
{
    public StripePaymentProviderController(StripePaymentProvider paymentProvider, ILogger<StripePaymentProviderController> logger)
        : base(paymentProvider, logger)
    {
    }
}
