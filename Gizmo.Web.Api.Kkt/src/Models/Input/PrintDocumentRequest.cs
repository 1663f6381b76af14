/*
 * Request holding a list of CheckString lines for the chosen device, with timeout and licensing
 * key.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;
using System.Collections.Generic;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class PrintDocumentRequest : IKkmRequest
{
    public PrintDocumentRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public PrintDocumentRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    public DeviceFilter DeviceFilter { get; }

    /// <inheritdoc />
    public int Timeout { get; set; }

    /// <inheritdoc />
    public string? KeySubLicensing { get; set; }

    /// <summary>
    /// Starts as an empty list, so lines can be added without creating it first.
    /// </summary>
    public List<CheckString> CheckStrings { get; set; } = new List<CheckString>();
}
