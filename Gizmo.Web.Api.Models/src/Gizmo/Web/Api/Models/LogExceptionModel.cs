namespace Gizmo.Web.Api.Models;

public class LogExceptionModel
{
    /// <summary>
    /// Empty returns a new instance on each access, with Exception left null.
    /// </summary>
    public static LogExceptionModel Empty => new LogExceptionModel();

    public string Exception { get; set; }
}
