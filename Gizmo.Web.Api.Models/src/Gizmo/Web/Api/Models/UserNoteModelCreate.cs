using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create a user note.
/// </summary>
public class UserNoteModelCreate
{
    public NoteSeverity Severity { get; set; }

    public string Text { get; set; }
}
