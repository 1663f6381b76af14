using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A payment online configuration as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class PaymentOnlineConfigurationModel
{
    public bool AllowCustomValue { get; set; }

    public decimal MinimumAmount { get; set; }

    public List<decimal> Presets { get; set; }
}
