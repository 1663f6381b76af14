namespace Gizmo.Web.Api.Models;

/// <summary>
/// Notification task: shows a message to the user.
/// </summary>
public class ApplicationTaskModelNotification
{
    public string Title { get; set; }

    public string Message { get; set; }

    public bool Wait { get; set; }
}
