/*
 * Maps a close-shift request into its outgoing command and the command's reply into a response
 * model, copying fields one to one.
 */
namespace Gizmo.Web.Api.Kkt.Mappers;
using Models = Gizmo.Web.Api.Kkt.Models.Input;
using Commands = Gizmo.Web.Api.Kkt.Commands.Output;

using ModelsOutput = Gizmo.Web.Api.Kkt.Models.Output;
using CommandsInput = Gizmo.Web.Api.Kkt.Commands.Input;


internal static class CloseShift
{
    public static Commands.CloseShiftRequest ToCommand(this Models.CloseShiftRequest model)
    {
        // DeviceFilter is read three times and must be non-null. Its tax variant is passed as the
        // string from ToTaxVariantString, and NoPrintCheck becomes the command's NotPrint flag.
        var result = new Commands.CloseShiftRequest
        {
            Timeout = model.Timeout,
            InnKkm = model.DeviceFilter.InnKkm,
            NumDevice = model.DeviceFilter.DeviceNumber,
            TaxVariant = model.DeviceFilter.ToTaxVariantString(),
            IdDevice = model.DeviceId,
            CashierName = model.CashierName,
            CashierVATIN = model.CashierVatIn,
            NotPrint = model.NoPrintCheck,
            KeySubLicensing = model.KeySubLicensing
        };
        return result;
    }

    public static ModelsOutput.CloseShiftResponse ToModel(this CommandsInput.CloseShiftResponse command)
    {
        var result = new ModelsOutput.CloseShiftResponse
        {
            Result = ResponseResult.ToResult(command, true),
            QrCode = command.QRCode,
            CheckNumber = command.CheckNumber,
            SessionNumber = command.SessionNumber
        };

        return result;
    }
}
