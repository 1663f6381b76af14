using Gizmo.Web.Api.Models.Abstractions;
using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Property names are the MessagePack keys; UserId is nullable, so a request may have no user.
/// </summary>
[MessagePackObject(true)]
public class AssistanceRequestModel : IWebApiModel
{
    public int AssistanceRequestTypeId { get; set; }

    public DateTime CreatedTime { get; set; }

    public int HostId { get; set; }

    public int Id { get; set; }

    public string Note { get; set; }

    public AssistanceRequestStatus Status { get; set; }

    public int? UserId { get; set; }
}
