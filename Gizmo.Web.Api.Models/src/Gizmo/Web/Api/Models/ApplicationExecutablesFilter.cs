namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the application executables list.
/// </summary>
public class ApplicationExecutablesFilter : IModelFilter<ApplicationExecutableModel>
{
    public ModelFilterPagination Pagination { get; set; }
    public int? ApplicationId { get; set; }

    public string ExecutableCaption { get; set; }
}
