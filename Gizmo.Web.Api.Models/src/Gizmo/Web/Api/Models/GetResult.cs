namespace Gizmo.Web.Api.Models;

/// <summary>
/// Result of a call that reads a single value.
/// </summary>
public class GetResult<T>
{
    public T Value { get; set; }
}
