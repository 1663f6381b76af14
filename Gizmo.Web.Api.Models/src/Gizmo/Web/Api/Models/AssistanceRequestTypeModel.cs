using Gizmo.Web.Api.Models.Abstractions;
using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Keyed by property name, so renaming a property changes its serialized key.
/// </summary>
[MessagePackObject(true)]
public class AssistanceRequestTypeModel : IWebApiModel
{
    public int DisplayOrder { get; set; }

    public int Id { get; set; }

    public bool IsDeleted { get; set; }

    public string Title { get; set; }
}
