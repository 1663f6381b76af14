/*
 * Maps a cash-deposit request into its outgoing command and the reply into a response model.
 * Fields are copied one to one, and the device filter's values are spread into separate command
 * fields.
 */
namespace Gizmo.Web.Api.Kkt.Mappers;
using Models = Gizmo.Web.Api.Kkt.Models.Input;
using Commands = Gizmo.Web.Api.Kkt.Commands.Output;

using ModelsOutput = Gizmo.Web.Api.Kkt.Models.Output;
using CommandsInput = Gizmo.Web.Api.Kkt.Commands.Input;


internal static class DepositingCash
{
    public static Commands.DepositingCashRequest ToCommand(this Models.DepositingCashRequest model)
    {
        var result = new Commands.DepositingCashRequest
        {
            Timeout = model.Timeout,
            InnKkm = model.DeviceFilter.InnKkm,
            NumDevice = model.DeviceFilter.DeviceNumber,
            TaxVariant = model.DeviceFilter.ToTaxVariantString(),
            CashierName = model.CashierName,
            CashierVATIN = model.CashierVatIn,
            Amount = model.Amount,
            KeySubLicensing = model.KeySubLicensing
        };
        return result;
    }

    public static ModelsOutput.DepositingCashResponse ToModel(this CommandsInput.DepositingCashResponse command)
    {
        var result = new ModelsOutput.DepositingCashResponse
        {
            Result = ResponseResult.ToResult(command, true),
            CheckNumber = command.CheckNumber
        };

        return result;
    }
}
