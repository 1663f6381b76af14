namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create an assistance request.
/// </summary>
public class AssistanceRequestModelCreate
{
    public int AssistanceRequestTypeId { get; set; }

    public int HostId { get; set; }

    public string Note { get; set; }

    public int? UserId { get; set; }
}
