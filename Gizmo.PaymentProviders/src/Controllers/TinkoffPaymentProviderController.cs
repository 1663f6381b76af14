using Microsoft.AspNetCore.Mvc;

namespace Gizmo.PaymentProviders.Controllers;

/// <summary>
/// Tinkoff endpoints under this route, hidden from API docs.
/// </summary>
[Route("/api/payments/tinkoff")]
[ApiExplorerSettings(IgnoreApi = true)]
public sealed class TinkoffPaymentProviderController : PaymentProviderControllerBase
{
    public TinkoffPaymentProviderController(TinkoffPaymentProvider paymentProvider, ILogger<TinkoffPaymentProviderController> logger)
        : base(paymentProvider, logger)
    {
    }
}
