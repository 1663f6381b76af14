/*
 * Wraps one non-null message as a MediatR request whose response type matches the message type.
 */
using MediatR;

namespace Gizmo.Companion;

public class GenericRequest<T> : IRequest<T>
{
    private readonly T _message;

    public GenericRequest(T message)
    {
        _message = message ?? throw new ArgumentNullException(nameof(message));
    }

    public T Message => _message;
}
