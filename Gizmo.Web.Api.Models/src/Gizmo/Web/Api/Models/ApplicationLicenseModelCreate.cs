using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create an application license.
/// </summary>
public class ApplicationLicenseModelCreate : IApplicationLicenseModel
{
    public string Assembly { get; set; }

    public string Name { get; set; }

    public string Plugin { get; set; }
}
