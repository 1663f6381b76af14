using MessagePack;
using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user product group as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserProductGroupModel : IWebApiModel
{
    public int Id { get; set; }
    public string Name { get; set; }
    public int SortOption { get; set; }
    public int DisplayOrder { get; set; }
}
