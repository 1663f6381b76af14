namespace Gizmo.Web.Api.Models;

public class UserModelPicture
{
    /// <summary>
    /// Declared nullable; callers must handle a null picture.
    /// </summary>
    public byte[]? Picture { get; set; }
}
