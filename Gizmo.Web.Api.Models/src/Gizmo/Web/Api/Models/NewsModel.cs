using MessagePack;
using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A news as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class NewsModel : IWebApiModel
{
    /// <summary>
    /// Sent as one MessagePack binary value. A null array and an empty array stay distinct on the
    /// wire.
    /// </summary>
    public byte[] Data { get; set; }

    public DateTime? EndDate { get; set; }

    public int Id { get; set; }

    public bool IsCustomTemplate { get; set; }

    public string MediaUrl { get; set; }

    public DateTime? StartDate { get; set; }

    public string ThumbnailUrl { get; set; }

    public string Title { get; set; }

    public string Url { get; set; }
}
