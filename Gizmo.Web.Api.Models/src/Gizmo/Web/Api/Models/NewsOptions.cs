namespace Gizmo.Web.Api.Models;

/// <summary>
/// Flags enum with None as 0, so members combine with bitwise OR.
/// </summary>
[Flags]
public enum NewsOptions
{
    None = 0,
    IsCustomTemplate = 1,
}
