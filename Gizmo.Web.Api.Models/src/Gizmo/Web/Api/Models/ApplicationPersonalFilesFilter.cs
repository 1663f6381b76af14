namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the application personal files list.
/// </summary>
public class ApplicationPersonalFilesFilter : IModelFilter<ApplicationPersonalFileModel>
{
    public ModelFilterPagination Pagination { get; set; }
    public string PersonalFileCaption { get; set; }

    public string PersonalFileName { get; set; }
}
