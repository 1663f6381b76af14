namespace Gizmo.Web.Api.Models;

public class BillingProfileRateModelStep
{
    public DateTime? ChangeAt { get; set; }

    /// <summary>
    /// Rate here is an int, unlike the decimal Rate on rate models.
    /// </summary>
    public int Rate { get; set; }
    public int Minute { get; set; }
    public SharedLib.BillingRateStepAction Action { get; set; }
    public decimal Charge { get; set; }
    public int TargetMinute { get; set; }
}
