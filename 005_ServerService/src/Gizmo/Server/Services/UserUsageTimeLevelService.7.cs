using Gizmo.Server.Models;
using Gizmo.Server.Services.Pricing;

namespace Gizmo.Server.Services
{
    public sealed partial class UserUsageTimeLevelService
    {
    }
}
