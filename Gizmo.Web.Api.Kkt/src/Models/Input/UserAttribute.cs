/*
 * Name and value string pair, both empty by default.
 */
namespace Gizmo.Web.Api.Kkt.Models.Input;

public sealed class UserAttribute
{
    public string Name { get; set; } = string.Empty;

    public string Value { get; set; } = string.Empty;
}
