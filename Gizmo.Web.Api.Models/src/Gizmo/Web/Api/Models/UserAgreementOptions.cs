namespace Gizmo.Web.Api.Models;

/// <summary>
/// These are power-of-two flags that combine, for example IsRejectable | IgnoreState is 3.
/// </summary>
[Flags]
public enum UserAgreementOptions
{
    None = 0,
    IsRejectable = 1,
    IgnoreState = 2,
    IsReadOnly = 4,
}
