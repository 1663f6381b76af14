/*
 * Request describing a check to register: check lines, an optional user attribute, cashier, check
 * and correction types, client details, payment amounts split across several decimal fields, and
 * card-processing options, alongside the device filter, timeout and licensing key.
 */
using Gizmo.Web.Api.Kkt.Models.Input.Common;
using Gizmo.Web.Api.Kkt.Models.Input.Common.Enums;
using System;
using System.Collections.Generic;

namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class RegisterCheckRequest : IKkmRequest
{
    public RegisterCheckRequest(DeviceFilter filter)
    {
        DeviceFilter = filter;
    }

    public RegisterCheckRequest()
    {
        DeviceFilter = new DeviceFilter();
    }

    public DeviceFilter DeviceFilter { get; }

    public List<CheckString> CheckStrings { get; set; } = new List<CheckString>();

    /// <summary>
    /// Null when no user attribute is given.
    /// </summary>
    public UserAttribute? UserAttribute { get; set; }

    public string CashierName { get; set; } = string.Empty;

    public string CashierVatIn { get; set; } = string.Empty;

    public int NumberCopies { get; set; }

    public bool NotPrint { get; set; }

    public RegisterCheckType TypeCheck { get; set; }

    public RegisterCheckCorrectionType CorrectionType { get; set; }

    public string AdditionalAttribute { get; set; } = string.Empty;

    public string AddressSettle { get; set; } = string.Empty;

    public string AuthorizationCode { get; set; } = string.Empty;

    public string ClientInn { get; set; } = string.Empty;

    public string ClientInfo { get; set; } = string.Empty;

    /// <summary>
    /// Nullable, so an unset date is null rather than DateTime.MinValue.
    /// </summary>
    public DateTime? CorrectionBaseDate { get; set; }

    public string CorrectionBaseNumber { get; set; } = string.Empty;

    /// <summary>
    /// This amount and the other decimal amounts, including Credit and CashProvision below, each
    /// default to 0 and are set independently.
    /// </summary>
    public decimal Cash { get; set; }

    public decimal ElectronicPayment { get; set; }

    public decimal AdvancePayment { get; set; }

    /// <summary>
    /// Nullable, unlike most strings here, which default to empty.
    /// </summary>
    public string? ClientAddress { get; set; }

    /// <summary>
    /// Nullable and separate from DeviceFilter.DeviceNumber, so null is distinct from device 0.
    /// </summary>
    public int? NumDeviceByProcessing { get; set; }

    public bool PayByProcessing { get; set; }

    public bool PrintSlipAfterCheck { get; set; }

    public bool PrintSlipForCashier { get; set; }

    public string? SenderEmail { get; set; }

    public string PlaceMarket { get; set; } = string.Empty;

    public string ReceiptNumber { get; set; } = string.Empty;

    public string RrnCode { get; set; } = string.Empty;

    /// <inheritdoc />
    public int Timeout { get; set; }

    public decimal Credit { get; set; }

    public decimal CashProvision { get; set; }

    /// <inheritdoc />
    public string? KeySubLicensing { get; set; }
}
