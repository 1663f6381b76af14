/*
 * Maps a transaction-details lookup. Besides the timeout, InnKkm, device number and licensing key,
 * the command copies the amount, RrnCode as RRNCode, the card number, receipt number and
 * authorization code straight from the model. The reply keeps only the ToResult summary.
 */
using Gizmo.Web.Api.Kkt.Commands.Output;

namespace Gizmo.Web.Api.Kkt.Mappers;

internal static class TransactionDetails
{
    public static TransactionDetailsRequest ToCommand(this Models.Input.TransactionDetailsRequest model) => new()
    {
        Timeout = model.Timeout,
        InnKkm = model.DeviceFilter.InnKkm,
        NumDevice = model.DeviceFilter.DeviceNumber,
        Amount = model.Amount,
        RRNCode = model.RrnCode,
        CardNumber = model.CardNumber,
        ReceiptNumber = model.ReceiptNumber,
        AuthorizationCode = model.AuthorizationCode,
        KeySubLicensing = model.KeySubLicensing
    };

    public static Models.Output.TransactionDetailsResponse ToModel(this Commands.Input.TransactionDetailsResponse command) => new()
    {
        Result = command.ToResult()
    };
}
