/*
 * Contract for raising a user profile change event with arguments the caller builds.
 */
namespace Gizmo.Server.Services.Repositories
{
    public interface IEventSource
    {
        void RaiseUserProfileChangeEvent(ServerService.UserProfileChangeEventArgs args);
    }
}
