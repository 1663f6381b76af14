namespace Gizmo.Web.Api.Models;

public enum CreateResultState
{
    /// <summary>
    /// Success is zero, so an unset CreateResultState reads as success.
    /// </summary>
    Success,
    Failed,
}
