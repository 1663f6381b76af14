namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to create an application executable personal file.
/// </summary>
public class ApplicationExecutablePersonalFileModelCreate
{
    public int PersonalFileId { get; set; }

    public int UseOrder { get; set; }
}
