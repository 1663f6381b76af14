using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update an assistance request type.
/// </summary>
[MessagePackObject(true)]
public class AssistanceRequestTypeModelUpdate
{
    public int DisplayOrder { get; set; }

    public int Id { get; set; }

    public bool IsDeleted { get; set; }

    public string Title { get; set; }
}
