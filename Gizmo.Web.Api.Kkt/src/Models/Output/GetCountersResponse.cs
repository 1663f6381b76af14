/*
 * Model reply with the result block and a list of counter items that is empty by default.
 */
namespace Gizmo.Web.Api.Kkt.Models.Output;

public sealed class GetCountersResponse : Common.IKkmResponse
{
    /// <inheritdoc />
    public Common.ResponseResult Result { get; set; }

    public List<GetCountersResponseItem> Items { get; set; } = [];
}
