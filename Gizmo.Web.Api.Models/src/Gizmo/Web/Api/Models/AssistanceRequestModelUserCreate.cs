using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Has no HostId or UserId, unlike AssistanceRequestModelCreate; MessagePack keys follow property
/// names.
/// </summary>
[MessagePackObject(true)]
public class AssistanceRequestModelUserCreate
{
    public int AssistanceRequestTypeId { get; set; }

    public string Note { get; set; }
}
