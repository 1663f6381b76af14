using Gizmo.Web.Api.Models.Abstractions;
namespace Gizmo.Web.Api.Models;

/// <summary>
/// A host group as the web API returns it.
/// </summary>
public class HostGroupModel : IWebApiModel
{
    public int? ApplicationGroupId { get; set; }

    public int? DefaultGuestGroupId { get; set; }

    public int Id { get; set; }

    public string Name { get; set; }

    public int? SecurityProfileId { get; set; }

    public string SkinName { get; set; }
}
