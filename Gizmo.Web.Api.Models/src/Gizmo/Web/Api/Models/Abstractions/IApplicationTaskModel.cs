using Gizmo.Web.Api.Models;

namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the application task model and its create and update models share.
/// </summary>
public interface IApplicationTaskModel
{
    string Name { get; set; }

    ApplicationTaskModelJunction TaskJunction { get; set; }

    ApplicationTaskModelNotification TaskNotification { get; set; }

    ApplicationTaskModelProcess TaskProcess { get; set; }

    ApplicationTaskModelScript TaskScript { get; set; }
}
