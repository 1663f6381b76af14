using MessagePack;
using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user payment method as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserPaymentMethodModel : IWebApiModel
{
    public int Id { get; set; }
    public string Name { get; set; }
    public int DisplayOrder { get; set; }
    public bool IsOnline { get; set; }
    public bool IsEnabled { get; set; }
    public bool IsDeleted { get; set; }
}
