using Gizmo.Web.Api.Models.Abstractions;
namespace Gizmo.Web.Api.Models;

/// <summary>
/// An application as the web API returns it.
/// </summary>
public class ApplicationModel : IWebApiModel
{
    public int AgeRating { get; set; }

    public int ApplicationCategoryId { get; set; }

    /// <summary>
    /// DefaultExecutableId is a non-nullable int, unlike DeveloperId and PublisherId, so an unset
    /// value reads 0.
    /// </summary>
    public int DefaultExecutableId { get; set; }

    public string Description { get; set; }

    public int? DeveloperId { get; set; }

    public Guid Guid { get; set; }

    public int Id { get; set; }

    public int? PublisherId { get; set; }

    public DateTime ReleaseDate { get; set; }

    public string Title { get; set; }

    public string Version { get; set; }
}
