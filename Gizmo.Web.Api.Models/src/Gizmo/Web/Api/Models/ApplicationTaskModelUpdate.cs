using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update an application task.
/// </summary>
public class ApplicationTaskModelUpdate : IModelIntIdentifier, IApplicationTaskModel
{
    /// <summary>
    /// Unlike the create model, this carries no TaskType, so an update body cannot state the kind.
    /// </summary>
    public int Id { get; set; }

    public string Name { get; set; }

    public ApplicationTaskModelJunction TaskJunction { get; set; }

    public ApplicationTaskModelNotification TaskNotification { get; set; }

    public ApplicationTaskModelProcess TaskProcess { get; set; }

    public ApplicationTaskModelScript TaskScript { get; set; }
}
