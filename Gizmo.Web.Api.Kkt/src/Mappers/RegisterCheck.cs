/*
 * Builds the fiscal check-registration command from the input model and turns the device's reply
 * into an output model. ToCommand copies fields one to one, converts enums to int, and maps nested
 * items through the CheckStrings and UserAttribute mappers. ToModel keeps the receipt numbers,
 * session numbers and payment totals. It collects per-barcode failure messages through
 * ToMarkingCodeValidations only when the reply status is 2 and marking-code entries are present;
 * in every other case it returns an empty dictionary.
 */
using Gizmo.Web.Api.Kkt.Commands.Input;
using Gizmo.Web.Api.Kkt.Commands.Output;
using Gizmo.Web.Api.Kkt.Models.Output.Common;
using Gizmo.Web.Api.Kkt.Models.Output.Common.Enums;

namespace Gizmo.Web.Api.Kkt.Mappers;

internal static class RegisterCheck
{
    /// <summary>
    /// IsFiscalCheck is fixed to true here, while RegisterSlipCheck sends false. TaxVariant comes
    /// from ToTaxVariantString. UserAttribute is mapped only when the model has one and is
    /// otherwise left at its default. TypeCheck and CorrectionType are sent as their integer enum
    /// values.
    /// </summary>
    public static RegisterCheckRequest ToCommand(this Models.Input.RegisterCheckRequest model) => new()
    {
        IsFiscalCheck = true,
        InnKkm = model.DeviceFilter.InnKkm,
        NumDevice = model.DeviceFilter.DeviceNumber,
        TaxVariant = model.DeviceFilter.ToTaxVariantString(),
        KktNumber = model.DeviceFilter.KktNumber,
        CashierName = model.CashierName,
        CashierVATIN = model.CashierVatIn,
        CheckStrings = model.CheckStrings
            .Select(x => CheckStrings.ToCommandItem(x))
            .ToArray(),
        UserAttribute = model.UserAttribute is null ? default : UserAttribute.ToCommandItem(model.UserAttribute),
        AdditionalAttribute = model.AdditionalAttribute,
        NumberCopies = model.NumberCopies,
        NotPrint = model.NotPrint,
        TypeCheck = (int)model.TypeCheck,
        AddressSettle = model.AddressSettle,
        AuthorizationCode = model.AuthorizationCode,
        ClientAddress = model.ClientAddress,
        ClientINN = model.ClientInn,
        ClientInfo = model.ClientInfo,
        CorrectionBaseDate = model.CorrectionBaseDate,
        CorrectionBaseNumber = model.CorrectionBaseNumber,
        CorrectionType = (int)model.CorrectionType,
        NumDeviceByProcessing = model.NumDeviceByProcessing,
        PayByProcessing = model.PayByProcessing,
        PlaceMarket = model.PlaceMarket,
        PrintSlipAfterCheck = model.PrintSlipAfterCheck,
        PrintSlipForCashier = model.PrintSlipForCashier,
        ReceiptNumber = model.ReceiptNumber,
        SenderEmail = model.SenderEmail,
        RRNCode = model.RrnCode,
        Timeout = model.Timeout,
        AdvancePayment = model.AdvancePayment,
        Credit = model.Credit,
        ElectronicPayment = model.ElectronicPayment,
        Cash = model.Cash,
        CashProvision = model.CashProvision,
        KeySubLicensing = model.KeySubLicensing
    };

    /// <summary>
    /// Status 2 is the code that ToResult maps to ResponseStatus.Error. The Length test keeps the
    /// helper from throwing on an empty array. For example, status 0 with three entries still
    /// yields an empty dictionary.
    /// </summary>
    public static Models.Output.RegisterCheckResponse ToModel(this Commands.Input.RegisterCheckResponse command) => new()
    {
        Result = command.ToResult(),
        MarkingCodeValidations = command.Status == 2
        && command.MarkingCodeValidation.Length > 0
            ? ToMarkingCodeValidations(command.MarkingCodeValidation)
            : new Dictionary<string,string>(),
        CheckNumber = command.CheckNumber,
        SessionNumber = command.SessionNumber,
        SessionCheckNumber = command.SessionCheckNumber,
        Url = command.URL,
        QrCode = command.QRCode,
        Cash = command.Cash,
        ElectronicPayment = command.ElectronicPayment,
        AdvancePayment = command.AdvancePayment,
        Credit = command.Credit,
        CashProvision = command.CashProvision
    };

    /// <summary>
    /// Keeps only failed checks that were not disabled: an entry counts when ValidationPR exists,
    /// ValidationResult is false and ValidationDisabled is false.
    /// </summary>
    private static Dictionary<string, string> ToMarkingCodeValidations(this RegisterCheckMarkingCodeValidation[] markingCodeValidation)
    {
        // This repeats the caller's Length test, so a call that skips that test gets an exception
        // instead of an empty map.
        if (markingCodeValidation.Length == 0)
            throw new InvalidOperationException("Marking code validation errors are required for these conditions.");

        // Capacity is sized to the input count. Keys compare case-insensitively, so barcodes "ab1"
        // and "AB1" share one entry.
        Dictionary<string, string> result = new(markingCodeValidation.Length, StringComparer.OrdinalIgnoreCase);

        foreach (RegisterCheckMarkingCodeValidation x in markingCodeValidation)
        {
            // Entries with no ValidationPR, with a passed result, or with validation disabled are
            // skipped.
            if (x.ValidationPR is { ValidationResult: false, ValidationDisabled: false } validationPR)
            {
                // When ValidationKKT is present, its DecryptionResult is appended after a space;
                // for example, "A" and "B" give "A B".
                string message = x.ValidationKKT is not null
                    ? $"{validationPR.DecryptionResult} {x.ValidationKKT.DecryptionResult}"
                    : validationPR.DecryptionResult;

                // A repeated barcode overwrites the earlier message, so the last failing entry for
                // that key wins.
                if (result.ContainsKey(x.BarCode))
                    result[x.BarCode] = message;
                else
                    result.Add(x.BarCode, message);
            }
        }

        return result;
    }
}
