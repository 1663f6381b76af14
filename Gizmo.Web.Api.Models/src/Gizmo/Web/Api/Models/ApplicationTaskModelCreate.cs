using Gizmo.Web.Api.Models.Abstractions;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create an application task.
/// </summary>
public class ApplicationTaskModelCreate : IApplicationTaskModel
{
    public string Name { get; set; }

    public ApplicationTaskModelJunction TaskJunction { get; set; }

    public ApplicationTaskModelNotification TaskNotification { get; set; }

    public ApplicationTaskModelProcess TaskProcess { get; set; }

    public ApplicationTaskModelScript TaskScript { get; set; }

    /// <summary>
    /// TaskType is a value type, so a body that omits it carries default(TaskType).
    /// </summary>
    public TaskType TaskType { get; set; }
}
