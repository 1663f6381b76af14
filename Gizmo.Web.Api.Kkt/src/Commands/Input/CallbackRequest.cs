/*
 * Holds no data: the class has no base type and no members.
 */
namespace Gizmo.Web.Api.Kkt.Commands.Input
{
    internal sealed class CallbackRequest
    {
    }
}
