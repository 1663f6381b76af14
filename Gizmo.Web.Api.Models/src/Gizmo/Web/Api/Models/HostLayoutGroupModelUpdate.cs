using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a host layout group.
/// </summary>
public class HostLayoutGroupModelUpdate : IModelIntIdentifier, IHostLayoutGroupModel
{
    public int DisplayOrder { get; set; }

    public int Id { get; set; }

    public string Name { get; set; }
}
