using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// An application category as the web API returns it.
/// </summary>
public class ApplicationCategoryModel : IWebApiModel
{
    public int Id { get; set; }

    public string Name { get; set; }

    public int? ParentId { get; set; }
}
