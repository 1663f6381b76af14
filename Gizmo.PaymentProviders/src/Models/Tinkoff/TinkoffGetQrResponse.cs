using Gizmo.PaymentProviders.Enums;
using System.Text.Json.Serialization;

namespace Gizmo.PaymentProviders.Models.Tinkoff;

/// <summary>
/// Data stays null when Success is false.
/// </summary>
public class TinkoffGetQrResponse : TinkoffResponseBase
{
    /// <summary>
    /// If DataType=IMAGE the image data encoded into Base64, will contain here.
    /// If DataType=PAYLOAD - string with the filling of the QR code.
    /// </summary>
    public string? Data { get; set; }
}
