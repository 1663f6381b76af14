namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the host group model and its create and update models share.
/// </summary>
public interface IHostGroupModel
{
    int? ApplicationGroupId { get; set; }

    int? DefaultGuestGroupId { get; set; }

    string Name { get; set; }

    int? SecurityProfileId { get; set; }

    string SkinName { get; set; }
}
