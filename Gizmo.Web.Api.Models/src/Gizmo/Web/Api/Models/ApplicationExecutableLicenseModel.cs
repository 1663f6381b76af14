namespace Gizmo.Web.Api.Models;

/// <summary>
/// An application executable license as the web API returns it.
/// </summary>
public class ApplicationExecutableLicenseModel
{
    public int ApplicationExecutableId { get; set; }

    public int LicenseId { get; set; }

    public int UseOrder { get; set; }
}
