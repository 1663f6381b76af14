using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create an application enterprise.
/// </summary>
public class ApplicationEnterpriseModelCreate : IApplicationEnterpriseModel
{
    public string Name { get; set; }
}
