using Gizmo;
using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A host as the web API returns it.
/// </summary>
public class HostModel : IWebApiModel
{
    /// <summary>
    /// HostComputer and HostEndpoint are nested objects defaulting to null; Number is an int
    /// separate from Id.
    /// </summary>
    public HostModelComputer HostComputer { get; set; }

    public HostModelEndpoint HostEndpoint { get; set; }

    public int? HostGroupId { get; set; }

    public HostType HostType { get; set; }

    public int? IconId { get; set; }

    public int Id { get; set; }

    public bool IsDeleted { get; set; }

    public bool IsLocked { get; set; }

    public bool IsOutOfOrder { get; set; }

    public string Name { get; set; }

    public int Number { get; set; }
}
