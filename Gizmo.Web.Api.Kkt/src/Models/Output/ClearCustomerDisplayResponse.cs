/*
 * Model reply for clearing the customer display, carrying only the result block.
 */
namespace Gizmo.Web.Api.Kkt.Models.Output;

public sealed class ClearCustomerDisplayResponse : Common.IKkmResponse
{
    /// <inheritdoc />
    public Common.ResponseResult Result { get; set; }
}
