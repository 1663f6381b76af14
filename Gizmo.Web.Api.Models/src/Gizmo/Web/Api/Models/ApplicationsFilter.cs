namespace Gizmo.Web.Api.Models;

/// <summary>
/// Filter of the applications list.
/// </summary>
public class ApplicationsFilter
{
    public string ApplicationTitle { get; set; }

    public int? CategoryId { get; set; }
}
