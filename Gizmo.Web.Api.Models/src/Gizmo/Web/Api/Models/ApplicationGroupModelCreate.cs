using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create an application group.
/// </summary>
public class ApplicationGroupModelCreate : IApplicationGroupModel
{
    public string Name { get; set; }
}
