namespace Gizmo.Web.Api.Models;

/// <summary>
/// Data to update an application executable personal file.
/// </summary>
public class ApplicationExecutablePersonalFileModelUpdate
{
    public int ApplicationExecutableId { get; set; }

    public int PersonalFileId { get; set; }

    public int UseOrder { get; set; }
}
