using Gizmo.Web.Api.Models.Abstractions;
using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user executable personal file as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserExecutablePersonalFileModel : IWebApiModel
{
    public int PersonalFileId { get; set; }

    public int UseOrder { get; set; }
}
