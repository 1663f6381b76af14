using MessagePack;
using Gizmo;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user usage session as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserUsageSessionModel
{
    public UsageType CurrentUsageType { get; set; }

    public string TimePorduct { get; set; }

    public int UsageSessionId { get; set; }

    public int UserId { get; set; }
}
