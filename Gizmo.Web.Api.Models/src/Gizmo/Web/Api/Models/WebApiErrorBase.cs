namespace Gizmo.Web.Api.Models;

public abstract class WebApiErrorBase
{
}
