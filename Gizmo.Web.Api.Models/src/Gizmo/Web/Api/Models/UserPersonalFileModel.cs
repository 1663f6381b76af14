using Gizmo.Web.Api.Models.Abstractions;
using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user personal file as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserPersonalFileModel : IWebApiModel
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Caption { get; set; }
    public bool Accessible { get; set; }
    public string Source { get; set; }
    public int MaxQuota { get; set; }
    public int CompressionLevel { get; set; }
}
