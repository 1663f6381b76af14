/*
 * Exposes the inherited payment controller behaviour for the CloudPayments provider at
 * /api/payments/cloudpayments, hidden from API explorer; it only forwards provider and logger to
 * the base.
 */
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.PaymentProviders.Controllers;

[Route("/api/payments/cloudpayments")]
[ApiExplorerSettings(IgnoreApi = true)]
public sealed class CloudPaymentsPaymentProviderController : PaymentProviderControllerBase
{
    public CloudPaymentsPaymentProviderController(CloudPaymentsProvider paymentProvider, ILogger<CloudPaymentsProvider> logger)
        : base(paymentProvider, logger)
    {
    }
}
