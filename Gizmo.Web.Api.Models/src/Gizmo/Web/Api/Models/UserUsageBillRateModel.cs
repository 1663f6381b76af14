using MessagePack;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// A user usage bill rate as the web API returns it.
/// </summary>
[MessagePackObject(true)]
public class UserUsageBillRateModel
{
    public int BillRateId { get; set; }

    public int MinutesDuration { get; set; }

    public decimal MoneyUsed { get; set; }

    public int SecondsDuration { get; set; }

    public int? StepExceedsMinutes { get; set; }

    public List<UserUsageBillRateStepModel> Steps { get; set; }

    public int WeekDayBillRateTime { get; set; }
}
