namespace Gizmo.Web.Api.Models;

/// <summary>
/// Flags enum with no zero member. Disabled is 1, so 0 has no name.
/// </summary>
[Flags]
public enum ProductExpirationOptions
{
    Disabled = 1,
}
