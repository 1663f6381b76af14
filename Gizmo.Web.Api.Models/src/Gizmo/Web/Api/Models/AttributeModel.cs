using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// An attribute as the web API returns it.
/// </summary>
public class AttributeModel : IWebApiModel
{
    public string FriendlyName { get; set; }

    public int Id { get; set; }

    public string Name { get; set; }
}
