using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update an application enterprise.
/// </summary>
public class ApplicationEnterpriseModelUpdate : IModelIntIdentifier, IApplicationEnterpriseModel
{
    public int Id { get; set; }

    public string Name { get; set; }
}
