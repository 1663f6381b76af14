using MessagePack;
using Gizmo.Web.Api.Models.Abstractions;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user application enterprise as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserApplicationEnterpriseModel : IWebApiModel
{
    public int Id { get; set; }

    public string Name { get; set; }
}
