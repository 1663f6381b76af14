namespace Gizmo.Web.Api.Models;

public class PaymentRequestCreateResultModel
{
    /// <summary>
    /// Not present in PaymentIntentCreateResultModel, which has only QrImage.
    /// </summary>
    public string NativeQrImage { get; set; }

    public string PaymentUrl { get; set; }

    public Guid Provider { get; set; }

    public string QrImage { get; set; }
}
