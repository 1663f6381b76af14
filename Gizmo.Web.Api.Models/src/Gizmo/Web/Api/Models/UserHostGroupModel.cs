using Gizmo.Web.Api.Models.Abstractions;
using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user host group as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserHostGroupModel : IWebApiModel
{
    public int Id { get; set; }

    public string Name { get; set; }
}
