namespace Gizmo.Web.Api.Models;

public class BusinessOptions
{
    /// <summary>
    /// All three settings are plain strings; no format is checked in this type.
    /// </summary>
    public string BusinessEmail { get; set; }

    public string BusinessName { get; set; }

    public string BusinessWebSite { get; set; }
}
