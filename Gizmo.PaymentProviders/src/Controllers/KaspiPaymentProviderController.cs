/*
 * Binds the inherited payment controller behaviour to the Kaspi provider at /api/payments/kaspi,
 * hidden from API explorer metadata.
 */
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.PaymentProviders.Controllers;

[Route("/api/payments/kaspi")]
[ApiExplorerSettings(IgnoreApi = true)]

public sealed class KaspiPaymentProviderController : PaymentProviderControllerBase
{
    public KaspiPaymentProviderController(KaspiPaymentProvider paymentProvider, ILogger<KaspiPaymentProviderController> logger)
        : base(paymentProvider, logger)
    {
    }
}
