using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user payment method as the web API returns it.
/// </summary>
public class UserPaymentMethodModel : IWebApiModel
{
}
