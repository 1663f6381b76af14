using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create an assistance request type.
/// </summary>
[MessagePackObject(true)]
public class AssistanceRequestTypeModelCreate
{
    public int DisplayOrder { get; set; }

    public string Title { get; set; }
}
