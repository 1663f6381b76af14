/*
 * Request carrying a QR code string and top and bottom text lines for the chosen device, plus
 * timeout and licensing key.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class OutputOnCustomerDisplayRequest : IKkmRequest
{
    public OutputOnCustomerDisplayRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public OutputOnCustomerDisplayRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    public DeviceFilter DeviceFilter { get; }

    /// <summary>
    /// All three texts default to empty rather than null.
    /// </summary>
    public string QrCode { get; set; } = string.Empty;

    public string TopString { get; set; } = string.Empty;

    public string BottomString { get; set; } = string.Empty;

    /// <inheritdoc />
    public int Timeout { get; set; }

    /// <inheritdoc />
    public string? KeySubLicensing { get; set; }
}
