namespace Gizmo.Web.Api.Models.Abstractions;

/// <summary>
/// Members that the application model and its create and update models share.
/// </summary>
public interface IApplicationModel
{
    int AgeRating { get; set; }

    int ApplicationCategoryId { get; set; }

    int DefaultExecutableId { get; set; }

    string Description { get; set; }

    int? DeveloperId { get; set; }

    int? PublisherId { get; set; }

    DateTime ReleaseDate { get; set; }

    string Title { get; set; }

    string Version { get; set; }
}
