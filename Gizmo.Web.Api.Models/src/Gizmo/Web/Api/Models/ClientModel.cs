namespace Gizmo.Web.Api.Models;

/// <summary>
/// A client as the web API returns it.
/// </summary>
public class ClientModel
{
}
