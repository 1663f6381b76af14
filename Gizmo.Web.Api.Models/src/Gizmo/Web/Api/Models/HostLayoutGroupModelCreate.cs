using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a host layout group.
/// </summary>
public class HostLayoutGroupModelCreate : IHostLayoutGroupModel
{
    public int DisplayOrder { get; set; }

    public string Name { get; set; }
}
