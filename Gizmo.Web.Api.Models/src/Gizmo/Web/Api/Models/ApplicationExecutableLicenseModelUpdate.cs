namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update an application executable license.
/// </summary>
public class ApplicationExecutableLicenseModelUpdate
{
    public int ApplicationExecutableId { get; set; }

    public int LicenseId { get; set; }

    public int UseOrder { get; set; }
}
