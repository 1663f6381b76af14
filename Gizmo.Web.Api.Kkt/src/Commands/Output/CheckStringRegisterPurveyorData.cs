/*
 * Purveyor phone, name and PurveyorVATIN for a register entry, each defaulting to an empty string.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output;

internal sealed class CheckStringRegisterPurveyorData
{
    public string PurveyorPhone { get; set; } = string.Empty;
    public string PurveyorName { get; set; } = string.Empty;
    public string PurveyorVATIN { get; set; } = string.Empty;
}
