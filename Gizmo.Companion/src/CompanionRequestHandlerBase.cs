using MediatR;
using Gizmo.Companion.Messaging;

namespace Gizmo.Companion;

/// <summary>
/// Base class for all companion request handlers
/// </summary>
public abstract class CompanionRequestHandlerBase<TRequest, TResponse> : IRequestHandler<TRequest, TResponse>
    where TRequest : IRequest<TResponse>
{
    /// <summary>
    /// Concrete handlers must implement this; MediatR resolves them through IRequestHandler.
    /// </summary>
    public abstract Task<TResponse> Handle(TRequest request, CancellationToken cancellationToken);

    /// <summary>
    /// Handlers with nothing to report return this so callers still get a non-null message.
    /// </summary>
    protected CompanionEmptyResponseCommandMessage EmptyResponseMessage() => new();
}
