using Gizmo.Web.Api.Models.Abstractions;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// An application task as the web API returns it.
/// </summary>
public class ApplicationTaskModel : IWebApiModel
{
    public Guid Guid { get; set; }

    public int Id { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// One property per task kind sits beside TaskType; this type does not enforce that only one is
    /// set.
    /// </summary>
    public ApplicationTaskModelJunction TaskJunction { get; set; }

    public ApplicationTaskModelNotification TaskNotification { get; set; }

    public ApplicationTaskModelProcess TaskProcess { get; set; }

    public ApplicationTaskModelScript TaskScript { get; set; }

    public TaskType TaskType { get; set; }
}
