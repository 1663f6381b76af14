/*
 * Request holding CheckString lines for the chosen device, a NotPrintCheck flag that defaults to
 * false, and the timeout and licensing key.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;
using System.Collections.Generic;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class RegisterSlipCheckRequest : IKkmRequest
{
    public RegisterSlipCheckRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public RegisterSlipCheckRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    public DeviceFilter DeviceFilter { get; }

    /// <summary>
    /// Starts empty rather than null, so lines can be added directly.
    /// </summary>
    public List<CheckString> CheckStrings { get; set; } = new List<CheckString>();

    /// <inheritdoc />
    public int Timeout { get; set; }

    public bool NotPrintCheck { get; set; }

    /// <inheritdoc />
    public string? KeySubLicensing { get; set; }
}
