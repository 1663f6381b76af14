namespace Gizmo.Web.Api.Kkt.Models.Output.Common;

/// <summary>
/// Every model reply carries the server's common result block.
/// </summary>
public interface IKkmResponse
{
    ResponseResult Result { get; set; }
}
