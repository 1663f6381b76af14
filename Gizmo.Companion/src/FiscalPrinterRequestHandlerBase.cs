/*
 * Shared pipeline for the fiscal printer handlers: Handle runs the subclass's HandleRequest,
 * converts FiscalPrinterDriverException and FiscalPrinterException into response messages,
 * rethrows anything else, and in every case then disconnects the printer when
 * FiscalPrinterConfig.AutoDisconnect is true. Subclasses reach the printer, logger and service
 * provider through protected properties.
 */
using MediatR;
using Gizmo.Companion.Messaging;
using Microsoft.Extensions.Logging;
using Gizmo.PointOfService;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.DependencyInjection;
using Gizmo.PointOfService.Models;

namespace Gizmo.Companion;

public abstract class FiscalPrinterRequestHandlerBase<TRequest, TResponse> : CompanionRequestHandlerBase<TRequest,TResponse>
    where TRequest : IRequest<TResponse>
    where TResponse: ICompanionCommandMessage
{
    /// <summary>
    /// Read through CurrentValue on each disconnect check, so a changed AutoDisconnect setting
    /// takes effect on the next request.
    /// </summary>
    private readonly IOptionsMonitor<FiscalPrinterConfig> _fiscalPrinterConfiguration;
    private readonly IPOSFiscalPrinter _fiscalPrinter;
    private readonly ILogger<FiscalPrinterRequestHandlerBase<TRequest, TResponse>> _logger;
    private readonly IServiceProvider _serviceProvider;

    protected IPOSFiscalPrinter FiscalPrinter => _fiscalPrinter;
        
    protected IServiceProvider ServiceProvider => _serviceProvider;

    protected ILogger<FiscalPrinterRequestHandlerBase<TRequest, TResponse>> Logger => _logger;

    public FiscalPrinterRequestHandlerBase(IPOSFiscalPrinter fiscalPrinter, ILogger<FiscalPrinterRequestHandlerBase<TRequest, TResponse>> logger,IServiceProvider serviceProvider)
    {
        // GetRequiredService throws if FiscalPrinterConfig options are not registered, so
        // construction fails early rather than at disconnect time.
        _fiscalPrinterConfiguration = serviceProvider.GetRequiredService<IOptionsMonitor<FiscalPrinterConfig>>();
        _serviceProvider = serviceProvider;
        _fiscalPrinter = fiscalPrinter;
        _logger = logger;
    }

    public async override Task<TResponse> Handle(TRequest request, CancellationToken cancellationToken)
    {
        try
        {
            TResponse response = await HandleRequest(request, cancellationToken);
            return response;
        }
        catch (FiscalPrinterDriverException ex)
        {
            var resp = DriverExceptionResponse(ex);
            // The cast to TResponse succeeds because every shown subclass uses
            // ICompanionCommandMessage as TResponse; a different response type would throw
            // InvalidCastException here.
            return (TResponse)resp;

        }
        catch (FiscalPrinterException ex)
        {
            var resp = PrinterExceptionResponse(ex);
            return (TResponse)resp;
        }
        catch 
        {
            throw;
        }
        finally
        {
            // Disconnect errors are only logged inside DisconnectIfRequiredAsync, so they never
            // replace the returned response or the exception being rethrown.
            await DisconnectIfRequiredAsync();
        }
    }

    /// <summary>
    /// Called for request processing
    /// </summary>
    protected abstract Task<TResponse> HandleRequest(TRequest request, CancellationToken cancellationToken);

    protected static ICompanionCommandMessage DriverExceptionResponse(FiscalPrinterDriverException exception) => 
        new FiscalPrinterDriverExceptionResponseCommandMessage(exception);

    protected static ICompanionCommandMessage PrinterExceptionResponse(FiscalPrinterException exception) =>
        new FiscalPrinterExceptionCommandMessage(exception);

    private async Task DisconnectIfRequiredAsync() 
    {
        try
        {
            //when autoDisconnect is not set. Do not disconnect 
            if (_fiscalPrinterConfiguration.CurrentValue.AutoDisconnect)
            {
                await FiscalPrinter.DisconnectAsync();
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex,"Could not disconnect from printer.");
        }
    }
}
