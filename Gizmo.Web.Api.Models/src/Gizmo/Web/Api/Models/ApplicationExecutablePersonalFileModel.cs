namespace Gizmo.Web.Api.Models;

/// <summary>
/// An application executable personal file as the web API returns it.
/// </summary>
public class ApplicationExecutablePersonalFileModel
{
    public int ApplicationExecutableId { get; set; }

    public int PersonalFileId { get; set; }

    public int UseOrder { get; set; }
}
