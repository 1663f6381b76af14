namespace Gizmo.Web.Api.Model;

/// <summary>
/// A branding as the web API returns it.
/// </summary>
public class BrandingModel
{
}
