using Gizmo.Web.Api.Models.Abstractions;
using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user personal file as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserPersonalFileModel : IWebApiModel
{
}
