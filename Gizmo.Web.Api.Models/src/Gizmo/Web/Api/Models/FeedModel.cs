using MessagePack;
using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A feed as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class FeedModel : IWebApiModel
{
    public int Id { get; set; }

    public int Maximum { get; set; }

    public string Title { get; set; }

    public string Url { get; set; }
}
