/*
 * Maps a scale calibration request to its device command and maps the device reply back to an API
 * response.
 */
using Gizmo.Web.Api.Kkt.Commands.Output;
using Gizmo.Web.Api.Kkt.Models.Input;
using Gizmo.Web.Api.Kkt.Models.Output;

namespace Gizmo.Web.Api.Kkt.Mappers;

internal static class Calibrate
{
    /// <summary>
    /// Unlike the card mappers, no InnKkm is sent: only DeviceNumber is taken from the filter, and
    /// TareWeight passes through unchanged.
    /// </summary>
    public static Commands.Output.CalibrateRequest ToCommand(
        this Models.Input.CalibrateRequest model)
    {
        return new Commands.Output.CalibrateRequest
        {
            Timeout = model.Timeout,
            NumDevice = model.DeviceFilter.DeviceNumber,
            TareWeight = model.TareWeight,
            KeySubLicensing = model.KeySubLicensing
        };
    }

    public static CalibrateResponse ToModel(
        this Commands.Input.CalibrateResponse command)
    {
        return new CalibrateResponse
        {
            Result = command.ToResult(true)
        };
    }
}
