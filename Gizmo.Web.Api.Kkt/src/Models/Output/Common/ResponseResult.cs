using Gizmo.Web.Api.Kkt.Models.Output.Common.Enums;

namespace Gizmo.Web.Api.Kkt.Models.Output.Common;

/// <summary>
/// The common part of every server reply, as built by Mappers.ResponseResult.
/// </summary>
public sealed class ResponseResult
{
    public string Command { get; set; } = string.Empty;
    public Guid CommandId { get; set; }
    public int NumDevice { get; set; }
    public string? Message { get; set; }
    public string? Error { get; set; }
    public ResponseStatus Status { get; set; }
}
