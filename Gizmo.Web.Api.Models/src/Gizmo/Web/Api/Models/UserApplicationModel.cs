using Gizmo.Web.Api.Models.Abstractions;
using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user application as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserApplicationModel : IWebApiModel
{
    public DateTime AddDate { get; set; }

    public int ApplicationCategoryId { get; set; }

    public int DefaultExecutableId { get; set; }

    public string Description { get; set; }

    /// <summary>
    /// DeveloperId, ImageId and PublisherId are nullable, but the category and default executable
    /// ids are not.
    /// </summary>
    public int? DeveloperId { get; set; }

    public int Id { get; set; }

    public int? ImageId { get; set; }

    public int? PublisherId { get; set; }

    /// <summary>
    /// This is non-nullable, so an unset value is default(DateTime).
    /// </summary>
    public DateTime ReleaseDate { get; set; }

    public string Title { get; set; }
}
