using Gizmo.Server.Models;

namespace Gizmo.Server.Services
{
    public sealed partial class UserUsageTimeLevelService
    {
    }
}
