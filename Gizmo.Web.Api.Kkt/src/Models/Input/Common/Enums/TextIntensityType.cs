namespace Gizmo.Web.Api.Kkt.Models.Input.Common.Enums;

/// <summary>
/// Print intensity of a text line.
/// </summary>
public enum TextIntensityType
{
    Default = 0,
    Intensity1 = 1,
    Intensity2 = 2,
}
