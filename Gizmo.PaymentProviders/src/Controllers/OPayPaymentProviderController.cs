using Microsoft.AspNetCore.Mvc;

namespace Gizmo.PaymentProviders.Controllers;

/// <summary>
/// OPay endpoints under this route, hidden from API docs.
/// </summary>
[Route("/api/payments/opay")]
[ApiExplorerSettings(IgnoreApi = true)]
public sealed class OPayPaymentProviderController : PaymentProviderControllerBase
{
    public OPayPaymentProviderController(OPayPaymentProvider paymentProvider, ILogger<OPayPaymentProviderController> logger)
        : base(paymentProvider, logger)
    {
    }
}
