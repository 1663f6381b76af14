using SharedLib;

namespace Gizmo.Web.Api.Models;

/// <summary>
/// This wraps one ShiftOption value, which is the enum's zero value when unset.
/// </summary>
public class ShiftOptionsModel
{
    public ShiftOption Options { get; set; }
}
