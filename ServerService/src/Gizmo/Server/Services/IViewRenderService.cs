namespace Gizmo.Server.Services
{
    /// <summary>
    /// Renders a Razor view to text outside of a request.
    /// </summary>
    public interface IViewRenderService
    {
        Task<string> RenderToStringAsync(string viewName, object? model);
    }
}
