using Gizmo.Web.Api.Models.Abstractions;
namespace Gizmo.Web.Api.Models;

/// <summary>
/// An application license as the web API returns it.
/// </summary>
public class ApplicationLicenseModel : IWebApiModel
{
    public string Assembly { get; set; }

    public Guid Guid { get; set; }

    public int Id { get; set; }

    public string Name { get; set; }

    public string Plugin { get; set; }
}
