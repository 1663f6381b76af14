namespace Gizmo.Web.Api.Models;

public enum OrderResult
{
    Success,
    Accepted,
    Pending,
    OnHold,
    Completed,
    Failure,
    Exception,
    /// <summary>
    /// Fail is an alias carrying Failure's value, so the two names compare equal.
    /// </summary>
    Fail = Failure,
}
