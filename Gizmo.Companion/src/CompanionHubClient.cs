using Gizmo.Companion.Messaging;
using Gizmo.Web.Api.Messaging;
using MediatR;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Gizmo.Companion;

/// <summary>
/// Keeps the connection to the server's companion hub: every "Command" the server sends is handed
/// to the request handlers, and the reply goes back as "CommandMessage" with the command's
/// CorrelationId.
/// </summary>
public sealed class CompanionHubClient : BackgroundService
{
    public const string HUB_PATH = "/api/companion";

    private static readonly TimeSpan _retryDelay = TimeSpan.FromSeconds(5);

    private readonly CompanionConfig _config;
    private readonly IServiceProvider _serviceProvider;
    private readonly ILogger<CompanionHubClient> _logger;

    public CompanionHubClient(IOptions<CompanionConfig> config, IServiceProvider serviceProvider, ILogger<CompanionHubClient> logger)
    {
        _config = config.Value;
        _serviceProvider = serviceProvider;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await using var connection = new HubConnectionBuilder()
            .WithUrl(new Uri(new Uri(_config.ServerUrl), HUB_PATH), HttpTransportType.WebSockets, options =>
            {
                options.Headers["CompanionId"] = _config.CompanionId.ToString();
            })
            .AddJsonProtocol(options => options.PayloadSerializerOptions.Converters.Add(new CommandMessageJsonConverter()))
            .WithAutomaticReconnect()
            .Build();

        connection.On<ICompanionCommandMessage>("Command", async message =>
        {
            var reply = await HandleAsync(message, stoppingToken);
            await connection.InvokeAsync("CommandMessage", reply, stoppingToken);
        });

        // The server may not be up yet; keep trying until it is or the program stops.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await connection.StartAsync(stoppingToken);
                _logger.LogInformation("Connected to {url} as companion {id}.", _config.ServerUrl, _config.CompanionId);
                break;
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                _logger.LogWarning("Could not connect to {url}: {error}", _config.ServerUrl, ex.Message);
                await Task.Delay(_retryDelay, stoppingToken);
            }
        }

        await Task.Delay(Timeout.Infinite, stoppingToken).ContinueWith(_ => { });
    }

    /// <summary>
    /// Runs one command through the handlers; a failure the handlers do not turn into a reply
    /// becomes a CompanionErrorCommandMessage.
    /// </summary>
    private async Task<ICompanionCommandMessage> HandleAsync(ICompanionCommandMessage message, CancellationToken ct)
    {
        ICompanionCommandMessage reply;
        try
        {
            using var scope = _serviceProvider.CreateScope();
            var mediator = scope.ServiceProvider.GetRequiredService<IMediator>();
            reply = await mediator.Send(new GenericRequest<ICompanionCommandMessage>(message), ct);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Command {type} failed.", message.GetType().Name);
            reply = new CompanionErrorCommandMessage(ex.Message);
        }

        reply.CorrelationId = message.CorrelationId;
        return reply;
    }
}
