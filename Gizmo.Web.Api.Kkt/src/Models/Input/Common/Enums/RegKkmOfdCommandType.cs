namespace Gizmo.Web.Api.Kkt.Models.Input.Common.Enums;

/// <summary>
/// Registration action of KkmRegOfd.
/// </summary>
public enum RegKkmOfdCommandType
{
    Open = 0,
    ChangeFN = 1,
    ChangeOFD = 2,
    ChangeOrganization = 3,
    ChangeKkm = 4,
    Close = 5,
}
