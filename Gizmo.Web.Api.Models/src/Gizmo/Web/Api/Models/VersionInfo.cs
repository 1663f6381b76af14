namespace Gizmo.Web.Api.Models;

public class VersionInfo
{
    /// <summary>
    /// AchiveName is kept as spelled because it is the member name that serializers see.
    /// </summary>
    public string AchiveName { get; set; }

    public string FullName { get; set; }

    public DateTime VersionDate { get; set; }

    public string VersionDescription { get; set; }

    public string VersionNumber { get; set; }
}
