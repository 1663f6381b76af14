using Gizmo.Web.Api.Models.Abstractions;
namespace Gizmo.Web.Api.Models;

/// <summary>
/// A host icon as the web API returns it.
/// </summary>
public class HostIconModel : IWebApiModel
{
    public int Id { get; set; }

    public byte[] Image { get; set; }
}
