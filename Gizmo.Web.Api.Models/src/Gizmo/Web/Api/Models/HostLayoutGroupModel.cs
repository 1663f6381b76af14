using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A host layout group as the web API returns it.
/// </summary>
public class HostLayoutGroupModel : IWebApiModel
{
    public int DisplayOrder { get; set; }

    public List<HostLayoutModel> HostLayouts { get; set; }

    public int Id { get; set; }

    public string Name { get; set; }
}
