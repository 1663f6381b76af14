using Gizmo;
using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a host.
/// </summary>
public class HostModelCreate : IHostModel
{
    public HostModelComputer HostComputer { get; set; }

    public HostModelEndpoint HostEndpoint { get; set; }

    public int? HostGroupId { get; set; }

    /// <summary>
    /// HostType is set only at creation; the update data has no HostType property, so it cannot
    /// change.
    /// </summary>
    public HostType HostType { get; set; }

    public int? IconId { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsLocked { get; set; }

    public bool IsOutOfOrder { get; set; }

    public string Name { get; set; }

    public int Number { get; set; }
}
