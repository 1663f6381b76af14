/*
 * Maps the settlement request to a command carrying the timeout, InnKkm, device number and
 * licensing key. The reply maps to an output model that holds the ToResult summary.
 */
using Gizmo.Web.Api.Kkt.Commands.Output;

namespace Gizmo.Web.Api.Kkt.Mappers;

internal static class Settlement
{
    public static SettlementRequest ToCommand(this Models.Input.SettlementRequest model) => new()
    {
        Timeout = model.Timeout,
        InnKkm = model.DeviceFilter.InnKkm,
        NumDevice = model.DeviceFilter.DeviceNumber,
        KeySubLicensing = model.KeySubLicensing
    };

    public static Models.Output.SettlementResponse ToModel(this Commands.Input.SettlementResponse command) => new()
    {
        Result = command.ToResult()
    };
}
