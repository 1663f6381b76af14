using MessagePack;

namespace Gizmo.Web.Api.Models;

[MessagePackObject(true)]
public class PaymentIntentCreateResultModel
{
    /// <summary>
    /// The intent's Guid. Provider is a separate Guid alongside it.
    /// </summary>
    public Guid PaymentIntent { get; set; }

    public string PaymentUrl { get; set; }

    public Guid Provider { get; set; }

    public string QrImage { get; set; }
}
