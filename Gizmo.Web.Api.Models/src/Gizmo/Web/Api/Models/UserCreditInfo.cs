namespace Gizmo.Web.Api.Models;

public class UserCreditInfo
{
    public int UserId { get; set; }
    public decimal Credit { get; set; }
    /// <summary>
    /// Overdraft bounds are nullable ints, while Credit is a decimal.
    /// </summary>
    public int? MinimumOverdraft { get; set; }
    public int? MaximumOverdraft { get; set; }
}
