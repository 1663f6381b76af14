using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a host group.
/// </summary>
public class HostGroupModelUpdate : IModelIntIdentifier, IHostGroupModel
{
    public int? ApplicationGroupId { get; set; }

    public int? DefaultGuestGroupId { get; set; }

    /// <summary>
    /// Id from IModelIntIdentifier selects the group; the other fields match the create data.
    /// </summary>
    public int Id { get; set; }

    public string Name { get; set; }

    public int? SecurityProfileId { get; set; }

    public string SkinName { get; set; }
}
