/*
 * Maps a weight request to its device command with the timeout, device number and sublicensing
 * key, and maps the reply to a model that holds only the Result.
 */
using Gizmo.Web.Api.Kkt.Models.Output;

namespace Gizmo.Web.Api.Kkt.Mappers
{
    internal static class GetWeight
    {
        public static Commands.Output.GetWeightRequest ToCommand(this Models.Input.GetWeightRequest model) =>
            new()
            {
                Timeout = model.Timeout,
                NumDevice = model.DeviceFilter.DeviceNumber,
                KeySubLicensing = model.KeySubLicensing
            };

        public static GetWeightResponse ToModel(this Commands.Input.GetWeightResponse command) =>
            new()
            {
                Result = command.ToResult(true)
            };
    }
}
