using System;
using System.Linq;
using Gizmo.Web.Api.Kkt.Models.Input.Common.Enums;

namespace Gizmo.Web.Api.Kkt.Models.Input.Common;

/// <summary>
/// Picks the target device by INN, factory number, sequence number and tax variants.
/// </summary>
public sealed class DeviceFilter
{
    /// <summary>
    /// ИНН ККТ
    /// </summary>
    public string InnKkm { get; set; } = string.Empty;

    /// <summary>
    /// Заводской номер ККТ
    /// </summary>
    public string KktNumber { get; set; } = string.Empty;

    /// <summary>
    /// Порядковый номер устройства
    /// </summary>
    public int DeviceNumber { get; set; }

    /// <summary>
    /// Варианты применения СНО
    /// </summary>
    public TaxVariantType[] TaxVariants { get; set; } = Array.Empty<TaxVariantType>();

    /// <summary>
    /// Joins the enum values as numbers, for example two variants with values 1 and 4 give "1,4";
    /// an empty array gives an empty string.
    /// </summary>
    public string ToTaxVariantString()
    {
        return TaxVariants.Length == 0
            ? string.Empty
            : string.Join(",", TaxVariants.Select(x => (int)x));
    }
}
