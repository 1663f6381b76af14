/*
 * Builds the marking-code validation command and maps its reply back. ToCommand takes the device,
 * tax-variant and KktNumber details from DeviceFilter and converts each input good-code entry with
 * ToCommandItem. ToModel pairs the common result with one ValidationMarkingCodeResult per returned
 * entry, copied by ToMarkingCodeValidation.
 */
using Gizmo.Web.Api.Kkt.Commands.Output;
using Gizmo.Web.Api.Kkt.Models.Output;
using Gizmo.Web.Api.Kkt.Models.Output.Common;

namespace Gizmo.Web.Api.Kkt.Mappers;

internal static class ValidationMarkingCode
{
    public static ValidationMarkingCodeRequest ToCommand(this Models.Input.ValidationMarkingCodeRequest model) => new()
    {
        Timeout = model.Timeout,
        InnKkm = model.DeviceFilter.InnKkm,
        NumDevice = model.DeviceFilter.DeviceNumber,
        TaxVariant = model.DeviceFilter.ToTaxVariantString(),
        KktNumber = model.DeviceFilter.KktNumber,
        GoodCodeDatas = model.Data
            .Select(x => ToCommandItem(x))
            .ToArray(),
        KeySubLicensing = model.KeySubLicensing
    };

    public static ValidationMarkingGoodCodeData ToCommandItem(this Models.Input.ValidationMarkingGoodCodeData model) => new()
    {
        Name = model.Name,
        Barcode = model.Barcode,
        Quantity = model.Quantity,
        MeasureOfQuantity = model.MeasureOfQuantity,
        PackageQuantity = model.PackageQuantity
    };

    /// <summary>
    /// Unlike RegisterCheck, this keeps every returned entry whatever the status or
    /// ValidationResult is. It also keeps their order, so failed and passed codes both appear in
    /// Codes.
    /// </summary>
    public static ValidationMarkingCodeResponse ToModel(this Commands.Input.ValidationMarkingCodeResponse command) => new()
    {
        Result = command.ToResult(),
        Codes = command.MarkingCodeValidation.Select(x => ToMarkingCodeValidation(x)).ToList(),
    };

    public static ValidationMarkingCodeResult ToMarkingCodeValidation(this Commands.Input.ValidationMarkingCodeResult command) => new()
    {
        Name = command.Name,
        BarCode = command.BarCode,
        ValidationResult = command.ValidationResult,
        DecryptionResult = command.DecryptionResult,
    };
}
