/*
 * Model reply for scale calibration, carrying only the shared result block.
 */
namespace Gizmo.Web.Api.Kkt.Models.Output;

public sealed class CalibrateResponse : Common.IKkmResponse
{
    /// <inheritdoc />
    public Common.ResponseResult Result { get; set; }
}
