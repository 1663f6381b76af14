using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a variable.
/// </summary>
public class VariableModelCreate : IVariableModel
{
    /// <summary>
    /// Carries no Id. VariableModelUpdate adds one through IModelIntIdentifier.
    /// </summary>
    public bool AvailableInClient { get; set; }

    public bool AvailableInManager { get; set; }

    public bool AvailableInServer { get; set; }

    public string Name { get; set; }

    public string Value { get; set; }
}
