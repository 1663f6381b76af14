/*
 * Fans out API event messages from many producers to several consumers. WriteAsync places each
 * message in one bounded shared channel. A single background loop started by StartAsync reads that
 * channel and passes each message, in order, to every per-subscriber channel created by
 * GetOrCreateReader, then to all clients of the SignalR event hub, then to the client event
 * message processor. StopAsync cancels the service's own token source, which ends the loop through
 * the linked token.
 */
using Gizmo.Server.Web.Hubs;
using Gizmo.Web.Api.Messaging;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Gizmo.Server.Services
{
    [Register(typeof(IRealTimeEventsService))]
    public sealed class RealTimeEventsService : IHostedService, IRealTimeEventsService
    {
        private readonly IHubContext<EventHub, Web.Hubs.Clients.IEventsClient> _eventHubContext;
        private readonly ILogger<RealTimeEventsService> _logger;
        private readonly IClientEventMessageProcessorService _clientEventMessageProcessor;
        /// <summary>
        /// Holds at most 1000 messages. With Wait mode, a writer's WriteAsync does not complete
        /// until the loop frees space, and SingleReader matches the one reading loop.
        /// </summary>
        private readonly Channel<IAPIEventMessage> _eventChannel = Channel.CreateBounded<IAPIEventMessage>(new BoundedChannelOptions(MAX_EVENT_MESSAGES)
        {
            AllowSynchronousContinuations = false,
            SingleReader = true,
            SingleWriter = false,
            FullMode = BoundedChannelFullMode.Wait
        });

        /// <summary>
        /// Keyed by subscriber id; the Lazy wrapper ensures that only the channel stored for a key
        /// is ever created, even when two GetOrAdd calls race on the same id.
        /// </summary>
        private readonly ConcurrentDictionary<string, Lazy<Channel<IAPIEventMessage>>> _externalMessageChannels = new ConcurrentDictionary<string, Lazy<Channel<IAPIEventMessage>>>();
        private readonly System.Threading.CancellationTokenSource _cancellationTokenSource = new System.Threading.CancellationTokenSource();

        private const int MAX_EVENT_MESSAGES = 1000;
        private const int MAX_MESSAGE_CHANNEL_MESSAGES = 1000;
        
        public RealTimeEventsService(IHubContext<EventHub, Web.Hubs.Clients.IEventsClient> eventHubContext, IClientEventMessageProcessorService clientEventMessageProcessor, ILogger<RealTimeEventsService> logger)
        {
            this._eventHubContext = eventHubContext;
            this._clientEventMessageProcessor = clientEventMessageProcessor;
            this._logger = logger;
        }

        private ILogger<RealTimeEventsService> Logger => _logger;

        public Task StartAsync(System.Threading.CancellationToken cancellationToken)
        {
            Logger.LogInformation("Starting real time event service.");
            var linkedCts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _cancellationTokenSource.Token);
            // The loop's task is not awaited, so startup returns at once while reading continues
            // in the background.
            this.EventMessageReader(linkedCts.Token).ConfigureAwait(false);
            return Task.CompletedTask;
        }

        public Task StopAsync(System.Threading.CancellationToken cancellationToken)
        {
            Logger.LogInformation("Stopping real time event service.");
            _cancellationTokenSource.Cancel();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Gets or Creates new event channel reader.
        /// </summary>
        /// <param name="uniqueId"></param>
        /// <param name="channelFullMode">Drop oldest is primirily for the API event messages, where we don't need to keep all messages in the channel waiting to be read if the reader can't keep up reading</param>
        /// <returns></returns>
        public ChannelReader<IAPIEventMessage> GetOrCreateReader(string uniqueId, BoundedChannelFullMode channelFullMode = BoundedChannelFullMode.DropOldest)
        {
            if (string.IsNullOrWhiteSpace(uniqueId))
                throw new ArgumentNullException(nameof(uniqueId));

            // channelFullMode only applies when the id is first added; a later call for an
            // existing id returns the existing reader with its original mode. SingleWriter holds
            // because the reading loop is the only writer to these channels.
            var channel = _externalMessageChannels.GetOrAdd(uniqueId, key =>
            {
                return new Lazy<Channel<IAPIEventMessage>>(() =>
                {
                    var channel = Channel.CreateBounded<IAPIEventMessage>(new BoundedChannelOptions(MAX_MESSAGE_CHANNEL_MESSAGES)
                    {
                        AllowSynchronousContinuations = false,
                        FullMode = channelFullMode,
                        SingleReader = true,
                        SingleWriter = true
                    });

                    return channel;
                });
            });

            return channel.Value.Reader;
        }

        public bool TryRemoveReader(string uniqueId)
        {
            // Removal stops delivery to that id but does not complete its channel, so a consumer
            // still awaiting the old reader is not signalled.
            return _externalMessageChannels.TryRemove(uniqueId, out var _);
        }

        public ValueTask WriteAsync(IAPIEventMessage eventMessage, System.Threading.CancellationToken cancellationToken = default)
        {
            if (eventMessage == null)
                throw new ArgumentNullException(nameof(eventMessage));

            return _eventChannel.Writer.WriteAsync(eventMessage, cancellationToken);
        }

        private async Task EventMessageReader(System.Threading.CancellationToken cancellationToken)
        {
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    var eventMessage = await _eventChannel.Reader.ReadAsync(cancellationToken);
                    foreach (var chl in _externalMessageChannels.Values)
                    {
                        // Deliveries happen one subscriber at a time. A full subscriber channel
                        // created with Wait mode holds up this message for every later subscriber,
                        // the hub and the processor until space frees or the token is cancelled.
                        await chl.Value.Writer.WriteAsync(eventMessage, cancellationToken);
                    }

                    await _eventHubContext.Clients.All.EventAsync(eventMessage);

                    try
                    {
                        // Processor failures are logged and the loop moves on to the next message.
                        await _clientEventMessageProcessor.EventAsync(eventMessage);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError(e, "Could not schedule client api event message.");
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (ChannelClosedException) { }
        }
    }
}
