using Gizmo.Web.Api.Models;

namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the host model and its create and update models share.
/// </summary>
public interface IHostModel
{
    HostModelComputer HostComputer { get; set; }

    HostModelEndpoint HostEndpoint { get; set; }

    int? HostGroupId { get; set; }

    int? IconId { get; set; }

    bool IsDeleted { get; set; }

    bool IsLocked { get; set; }

    bool IsOutOfOrder { get; set; }

    string Name { get; set; }

    int Number { get; set; }
}
