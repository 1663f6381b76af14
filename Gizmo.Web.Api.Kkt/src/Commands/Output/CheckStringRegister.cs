/*
 * Register entry for a check line. It holds the item name, quantity, price and amount, the
 * department, and integer codes for tax and the calculation signs. It can also hold optional
 * nested good-code, agent and purveyor data.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output;

internal sealed class CheckStringRegister
{
    public string Name { get; set; } = string.Empty;
    public CheckStringRegisterGoodCodeData? GoodCodeData { get; set; }
    public CheckStringRegisterAgentData? AgentData { get; set; }
    public CheckStringRegisterPurveyorData? PurveyorData { get; set; }
    public decimal Quantity { get; set; }
    public decimal Price { get; set; }
    public decimal Amount { get; set; }
    public int Department { get; set; }
    public int Tax { get; set; }
    public int SignMethodCalculation { get; set; }
    public int SignCalculationObject { get; set; }
    public string CountryOfOrigin { get; set; } = string.Empty;
    public string CustomsDeclaration { get; set; } = string.Empty;
    public int MeasureOfQuantity { get; set; }
    /// <summary>
    /// These nullable members stay null when not supplied, unlike the non-nullable strings above,
    /// which default to empty.
    /// </summary>
    public int? PackageQuantity { get; set; }
    public decimal? ExciseAmount { get; set; }
    public int? AgentSign { get; set; }
    public string? AdditionalAttribute { get; set; }
}
