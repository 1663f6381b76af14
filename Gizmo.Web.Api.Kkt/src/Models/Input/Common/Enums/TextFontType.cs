namespace Gizmo.Web.Api.Kkt.Models.Input.Common.Enums;

/// <summary>
/// Font of a printed text line.
/// </summary>
public enum TextFontType
{
    Default = 0,
    Font1 = 1,
    Font2 = 2,
    Font3 = 3,
    Font4 = 4,
}
