using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a host.
/// </summary>
public class HostModelUpdate : IModelIntIdentifier, IHostModel
{
    public HostModelComputer HostComputer { get; set; }

    public HostModelEndpoint HostEndpoint { get; set; }

    public int? HostGroupId { get; set; }

    public int? IconId { get; set; }

    /// <summary>
    /// Id selects the host; HostType is absent, so an update cannot carry a new type.
    /// </summary>
    public int Id { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsLocked { get; set; }

    public bool IsOutOfOrder { get; set; }

    public string Name { get; set; }

    public int Number { get; set; }
}
