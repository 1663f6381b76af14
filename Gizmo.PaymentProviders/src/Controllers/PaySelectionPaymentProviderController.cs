using Microsoft.AspNetCore.Mvc;

namespace Gizmo.PaymentProviders.Controllers;

/// <summary>
/// PaySelection endpoints under this route, hidden from API docs.
/// </summary>
[Route("/api/payments/payselection")]
[ApiExplorerSettings(IgnoreApi = true)]
public sealed class PaySelectionPaymentProviderController : PaymentProviderControllerBase
{
    public PaySelectionPaymentProviderController(PaySelectionProvider paymentProvider, ILogger<PaySelectionPaymentProviderController> logger)
        : base(paymentProvider, logger)
    {
    }
}
