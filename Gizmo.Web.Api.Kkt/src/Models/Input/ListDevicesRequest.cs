/*
 * Device listing request: besides the filter, timeout and licensing key it holds optional
 * criteria, all of them nullable.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;
using System;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class ListDevicesRequest : IKkmRequest
{
    public ListDevicesRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public ListDevicesRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    public DeviceFilter DeviceFilter { get; }

    /// <inheritdoc />
    public int Timeout { get; set; }

    /// <summary>
    /// Null stays distinct from false here, so an unset flag or date can be told apart from a
    /// negative or chosen value.
    /// </summary>
    public bool? IsActive { get; set; }

    public bool? IsOnOff { get; set; }

    public bool? IsFiscal { get; set; }

    public DateTime? FiscalDateEnd { get; set; }

    public DateTime? ErrorDocDate { get; set; }

    public bool? HasError { get; set; }

    public bool? HasMemoryOverflow { get; set; }

    /// <inheritdoc />
    public string? KeySubLicensing { get; set; }
}
