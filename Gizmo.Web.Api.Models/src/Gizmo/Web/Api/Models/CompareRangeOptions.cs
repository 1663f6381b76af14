namespace Gizmo.Web.Api.Models;

/// <summary>
/// Flags enum: None is zero, so an unset value means no options.
/// </summary>
[Flags]
public enum CompareRangeOptions
{
    None = 0,
    Equal = 1,
}
