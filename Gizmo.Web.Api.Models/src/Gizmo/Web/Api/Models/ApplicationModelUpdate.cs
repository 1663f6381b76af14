using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update an application.
/// </summary>
public class ApplicationModelUpdate : IModelIntIdentifier, IApplicationModel
{
    public int AgeRating { get; set; }

    public int ApplicationCategoryId { get; set; }

    /// <summary>
    /// DefaultExecutableId cannot be null, so an update with no default sends 0.
    /// </summary>
    public int DefaultExecutableId { get; set; }

    public string Description { get; set; }

    public int? DeveloperId { get; set; }

    /// <summary>
    /// Id comes from IModelIntIdentifier; the other fields match the create model, which shares
    /// IApplicationModel.
    /// </summary>
    public int Id { get; set; }

    public int? PublisherId { get; set; }

    public DateTime ReleaseDate { get; set; }

    public string Title { get; set; }

    public string Version { get; set; }
}
