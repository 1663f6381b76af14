namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the user notes list.
/// </summary>
public class UserNotesFilter : IModelFilter<UserNoteModel>
{
    public ModelFilterPagination Pagination { get; set; }
}
