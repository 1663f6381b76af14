namespace Gizmo.Web.Api.Kkt.Models.Output;

/// <summary>
/// Cash deposit reply: the result block and the document number.
/// </summary>
public sealed class DepositingCashResponse : Common.IKkmResponse
{
    /// <inheritdoc />
    public Common.ResponseResult Result { get; set; }

    /// <summary>
    /// Number of the printed cash-in document.
    /// </summary>
    public int CheckNumber { get; set; }
}
