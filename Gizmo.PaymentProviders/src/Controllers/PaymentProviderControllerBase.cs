using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Gizmo.PaymentProviders.Controllers;

/// <summary>
/// Receives a gateway's callbacks on the route of the derived controller and hands them to its provider.
/// </summary>
[AllowAnonymous]
public abstract class PaymentProviderControllerBase : ControllerBase
{
    private readonly IPaymentProvider _paymentProvider;
    private readonly ILogger _logger;

    protected PaymentProviderControllerBase(IPaymentProvider paymentProvider, ILogger logger)
    {
        _paymentProvider = paymentProvider;
        _logger = logger;
    }

    /// <summary>
    /// Handles a callback; gateways call with a query string (GET) or a body (POST).
    /// </summary>
    [HttpGet, HttpPost]
    public Task<IActionResult> CallbackAsync()
    {
        _logger.LogTrace("Payment callback {method} {path}", Request.Method, Request.Path);
        return _paymentProvider.HandleCallbackAsync(HttpContext);
    }
}
