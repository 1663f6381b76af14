using Gizmo.Web.Api.Models.Abstractions;
using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user note as the web API returns it.
/// </summary>
public class UserNoteModel : IWebApiModel
{
    public int Id { get; set; }

    public NoteSeverity Severity { get; set; }

    public string Text { get; set; }
}
