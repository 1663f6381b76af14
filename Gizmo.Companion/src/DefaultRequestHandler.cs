/*
 * Re-dispatches a command that arrives typed only as ICompanionCommandMessage: Handle logs its
 * correlation id, CreateRequest rewraps the message in a GenericRequest closed over the message's
 * runtime type, and the mediator sends that request to the handler registered for the concrete
 * type, whose response is returned.
 */
using MediatR;
using Gizmo.Companion.Messaging;
using Microsoft.Extensions.Logging;

namespace Gizmo.Companion;

/// <summary>
/// Default handler does not know messaging specifics 
/// So there is intention for a message to providea mapping to a request class
/// </summary>
public class DefaultRequestHandler : IRequestHandler<GenericRequest<ICompanionCommandMessage>, ICompanionCommandMessage>
{
    private static readonly Type _genericRequestType = typeof(GenericRequest<>);

    private readonly IMediator _mediator;
    private readonly ILogger<DefaultRequestHandler> _logger;

    public DefaultRequestHandler(IMediator mediator, ILogger<DefaultRequestHandler> logger)
    {
        _mediator = mediator;
        _logger = logger;
    }

    public async Task<ICompanionCommandMessage> Handle(GenericRequest<ICompanionCommandMessage> request, CancellationToken cancellationToken)
    {
        _logger.LogTrace("Processing ICompanionCommandMessageRequest request { correlationId}", request.Message.CorrelationId);
        try
        {
            var internalRequest = CreateRequest(request);
            var response = await _mediator.Send(internalRequest, cancellationToken);
            return response;
        }
        catch
        {
            throw;
        }
    }

    public IRequest<ICompanionCommandMessage> CreateRequest(GenericRequest<ICompanionCommandMessage> request)
    {

        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // Example: a FiscalPrinterXReportCommandMessage yields
        // GenericRequest<FiscalPrinterXReportCommandMessage>, which is the request type
        // FiscalPrinterXReportRequestHandler handles.
        var requestType = _genericRequestType.MakeGenericType(new Type[] { request.Message.GetType() });
        // Calls the GenericRequest(T) constructor with the same message object, which cannot be
        // null here because that constructor rejects null.
        var internalRequest = Activator.CreateInstance(requestType, new object[] { request.Message });
        return internalRequest as IRequest<ICompanionCommandMessage>;
    }
}
