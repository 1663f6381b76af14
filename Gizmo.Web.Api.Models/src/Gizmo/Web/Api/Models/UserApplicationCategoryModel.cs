using Gizmo.Web.Api.Models.Abstractions;
using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user application category as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserApplicationCategoryModel : IWebApiModel
{
    public int Id { get; set; }

    public string Name { get; set; }

    public int? ParentId { get; set; }
}
