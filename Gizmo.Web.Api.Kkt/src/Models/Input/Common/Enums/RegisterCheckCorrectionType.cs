namespace Gizmo.Web.Api.Kkt.Models.Input.Common.Enums;

/// <summary>
/// Basis of a correction check.
/// </summary>
public enum RegisterCheckCorrectionType
{
    SelfMade = 0,
    Instruction = 1,
}
