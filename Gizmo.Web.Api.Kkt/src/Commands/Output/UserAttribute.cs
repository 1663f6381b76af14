/*
 * Name and Value string pair, both empty by default. RegisterCheckRequest holds one in its
 * optional UserAttribute.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Output
{
    internal sealed class UserAttribute
    {
        public string Name { get; set; } = string.Empty;

        public string Value { get; set; } = string.Empty;
    }
}
