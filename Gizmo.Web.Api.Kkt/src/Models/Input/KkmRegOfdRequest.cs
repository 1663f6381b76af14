/*
 * Request whose settings sit in a KkmRegOfdRequestCommand reached through OfdCommand, while the
 * outer class carries the device filter, cashier name and VAT number, a print flag, timeout and
 * licensing key. Both constructors leave DeviceFilter and OfdCommand non-null by default.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;
using Gizmo.Web.Api.Kkt.Models.Input.Common.Enums;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class KkmRegOfdRequest : IKkmRequest
{
    public KkmRegOfdRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public KkmRegOfdRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    public DeviceFilter DeviceFilter { get; }

    /// <summary>
    /// Starts as a fresh instance, so its nested fields can be set directly after construction.
    /// </summary>
    public KkmRegOfdRequestCommand OfdCommand { get; set; } = new KkmRegOfdRequestCommand();

    public string CashierName { get; set; } = string.Empty;

    public string CashierVatIn { get; set; } = string.Empty;

    /// <inheritdoc />
    public int Timeout { get; set; }

    /// <inheritdoc />
    public bool NotPrintCheck { get; set; }

    /// <inheritdoc />
    public string? KeySubLicensing { get; set; }
}

/// <summary>
/// Strings default to empty, flags to false and SetFfdVersion to 0, so an unset field cannot be
/// told apart from an explicit empty or false value.
/// </summary>
public sealed class KkmRegOfdRequestCommand
{
    public RegKkmOfdCommandType Command { get; set; }

    public string AddressSettle { get; set; } = string.Empty;

    public bool AutomaticMode { get; set; }

    public string AutomaticNumber { get; set; } = string.Empty;

    public bool BsoMode { get; set; }

    public bool EncryptionMode { get; set; }

    public bool InternetMode { get; set; }

    public string OfdInn { get; set; } = string.Empty;

    public string InnOrganization { get; set; } = string.Empty;

    public string OfdName { get; set; } = string.Empty;

    public string NameOrganization { get; set; } = string.Empty;

    public bool OfflineMode { get; set; }

    public string PlaceSettle { get; set; } = string.Empty;

    public bool PrinterAutomatic { get; set; }

    public string OfdPortServer { get; set; } = string.Empty;

    public string RegNumber { get; set; } = string.Empty;

    public string SenderEmail { get; set; } = string.Empty;

    public bool SaleExcisableGoods { get; set; }

    public bool ServiceMode { get; set; }

    public int SetFfdVersion { get; set; }

    public bool SignOfGambling { get; set; }

    public bool SignOfLottery { get; set; }

    public string SignOfAgent { get; set; } = string.Empty;

    /// <summary>
    /// Free text, unlike DeviceFilter.TaxVariants; DeviceFilter.ToTaxVariantString renders that
    /// array as comma-joined enum numbers, so values 0 and 2 give "0,2" and an empty array gives an
    /// empty string.
    /// </summary>
    public string TaxVariant { get; set; } = string.Empty;

    public string OfdUrlServer { get; set; } = string.Empty;

    public string OfdUrl { get; set; } = string.Empty;
}
