using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update an application license.
/// </summary>
public class ApplicationLicenseModelUpdate : IModelIntIdentifier, IApplicationLicenseModel
{
    public string Assembly { get; set; }

    public int Id { get; set; }

    public string Name { get; set; }

    public string Plugin { get; set; }
}
