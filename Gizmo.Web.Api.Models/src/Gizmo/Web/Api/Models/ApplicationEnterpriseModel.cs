using Gizmo.Web.Api.Models.Abstractions;
namespace Gizmo.Web.Api.Models;

/// <summary>
/// An application enterprise as the web API returns it.
/// </summary>
public class ApplicationEnterpriseModel : IWebApiModel
{
    public Guid Guid { get; set; }

    public int Id { get; set; }

    public string Name { get; set; }
}
