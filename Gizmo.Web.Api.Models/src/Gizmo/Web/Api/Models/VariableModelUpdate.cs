using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a variable.
/// </summary>
public class VariableModelUpdate : IModelIntIdentifier, IVariableModel
{
    public bool AvailableInClient { get; set; }

    public bool AvailableInManager { get; set; }

    public bool AvailableInServer { get; set; }

    /// <summary>
    /// Id satisfies IModelIntIdentifier. The other members match VariableModelCreate one for one.
    /// </summary>
    public int Id { get; set; }

    public string Name { get; set; }

    public string Value { get; set; }
}
