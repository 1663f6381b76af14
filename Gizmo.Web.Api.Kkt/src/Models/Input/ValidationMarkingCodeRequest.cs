/*
 * Request holding an array of ValidationMarkingGoodCodeData items, each with name, quantities and
 * barcode, plus device filter, timeout and licensing key.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;
using System;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class ValidationMarkingCodeRequest : IKkmRequest
{
    public ValidationMarkingCodeRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public ValidationMarkingCodeRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    /// <summary>
    /// Starts as an empty array, not null.
    /// </summary>
    public ValidationMarkingGoodCodeData[] Data { get; set; } = Array.Empty<ValidationMarkingGoodCodeData>();

    /// <inheritdoc />
    public int Timeout { get; set; }

    /// <inheritdoc />
    public DeviceFilter DeviceFilter { get; }

    /// <inheritdoc />
    public string? KeySubLicensing { get; set; }
}

/// <summary>
/// Quantity and PackageQuantity are nullable, while MeasureOfQuantity is a plain int defaulting to
/// 0.
/// </summary>
public sealed class ValidationMarkingGoodCodeData
{
    public string Name { get; set; } = string.Empty;

    public decimal? Quantity { get; set; }

    public int MeasureOfQuantity { get; set; }

    public string Barcode { get; set; } = string.Empty;

    public int? PackageQuantity { get; set; }
}
