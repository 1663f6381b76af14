namespace Gizmo.Web.Api.Kkt.Models.Output;

/// <summary>
/// Cash deposit reply, which carries only the result block.
/// </summary>
public sealed class DepositingCashResponse : Common.IKkmResponse
{
    /// <inheritdoc />
    public Common.ResponseResult Result { get; set; }
}
