namespace Gizmo.Web.Api.Models;

/// <summary>
/// A shift expected as the web API returns it.
/// </summary>
public class ShiftExpectedModel
{
    public IEnumerable<ShiftExpectedTransactionModel> Exepected { get; set; }

    public decimal ExpectedTotal { get; set; }
}
