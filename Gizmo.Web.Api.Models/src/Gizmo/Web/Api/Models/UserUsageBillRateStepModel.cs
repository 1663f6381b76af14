using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user usage bill rate step as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserUsageBillRateStepModel
{
    public int Minute { get; set; }

    public int MinutesDuration { get; set; }

    public decimal MoneyUsed { get; set; }

    public int SecondsDuration { get; set; }

    public int TargetMinute { get; set; }
}
