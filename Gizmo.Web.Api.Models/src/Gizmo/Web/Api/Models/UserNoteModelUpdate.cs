using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update a user note.
/// </summary>
public class UserNoteModelUpdate
{
    public int CreatedByUserId { get; set; }

    public DateTime CreatedDate { get; set; }

    public int Id { get; set; }

    public string Note { get; set; }

    public NoteSeverity Severity { get; set; }

    public string Text { get; set; }

    public int UserId { get; set; }
}
