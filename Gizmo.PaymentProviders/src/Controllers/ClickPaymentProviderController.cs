/*
 * Binds the inherited payment controller behaviour to the Click provider at /api/payments/click,
 * hidden from API explorer metadata.
 */
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.PaymentProviders.Controllers;

[Route("/api/payments/click")]
[ApiExplorerSettings(IgnoreApi = true)]
public sealed class ClickPaymentProviderController : PaymentProviderControllerBase
{
    public ClickPaymentProviderController(ClickPaymentProvider paymentProvider, ILogger<ClickPaymentProviderController> logger)
        : base(paymentProvider, logger)
    {
    }
}
