namespace Gizmo.Web.Api.Kkt.Models.Output.Common.Enums;

/// <summary>
/// Command state as the server reports it (wire codes 0..4).
/// </summary>
public enum ResponseStatus
{
    Ok = 0,
    Run = 1,
    Error = 2,
    NotFound = 3,
    NotRun = 4,
}
