// Stand-in for the HDMI time display device's message exchange: devices connect by web socket (query "deviceId"), send JSON messages, get JSON messages.
using System;
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace HDMIDevice
{
    public sealed class HDMIDeviceMessageExchangeService
    {
        private readonly ConcurrentDictionary<string, WebSocket> _devices = new(StringComparer.OrdinalIgnoreCase);
        private readonly IServiceProvider _serviceProvider;
        private readonly ILogger<HDMIDeviceMessageExchangeService> _logger;

        public HDMIDeviceMessageExchangeService(IServiceProvider serviceProvider, ILogger<HDMIDeviceMessageExchangeService> logger)
        {
            _serviceProvider = serviceProvider;
            _logger = logger;
        }

        /// <summary>
        /// Messages received from the devices.
        /// </summary>
        public Channel<DeviceMessageDescriptor> Output { get; } = Channel.CreateUnbounded<DeviceMessageDescriptor>();

        /// <summary>
        /// Sends the message to the device if it is connected.
        /// </summary>
        public async Task SendMessageAsync(string deviceId, DeviceMessage message, CancellationToken ct = default)
        {
            if (deviceId == null || !_devices.TryGetValue(deviceId, out var socket) || socket.State != WebSocketState.Open)
                return;

            byte[] buffer = JsonSerializer.SerializeToUtf8Bytes(message, message.GetType());
            await socket.SendAsync(buffer, WebSocketMessageType.Text, true, ct);
        }

        /// <summary>
        /// Serves one device connection until it closes.
        /// </summary>
        public async Task OnConnectedAsync(HttpContext context, WebSocket socket, CancellationToken ct)
        {
            string deviceId = context.Request.Query["deviceId"];
            if (string.IsNullOrWhiteSpace(deviceId))
            {
                await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "deviceId missing", ct);
                return;
            }

            var configuration = await _serviceProvider.GetRequiredService<IDeviceConfigurationService>().GetDeviceAsync(deviceId, ct);
            if (!configuration.IsEnabled)
            {
                await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "device disabled", ct);
                return;
            }

            _devices[deviceId] = socket;
            try
            {
                var buffer = new byte[4096];
                while (socket.State == WebSocketState.Open)
                {
                    var received = await socket.ReceiveAsync(buffer, ct);
                    if (received.MessageType == WebSocketMessageType.Close)
                        break;

                    int count = received.Count;
                    while (!received.EndOfMessage)
                    {
                        if (count == buffer.Length)
                            Array.Resize(ref buffer, buffer.Length * 2);
                        received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), ct);
                        count += received.Count;
                    }

                    var message = JsonSerializer.Deserialize<DeviceMessage>(Encoding.UTF8.GetString(buffer, 0, count));
                    if (message != null)
                        await Output.Writer.WriteAsync(new DeviceMessageDescriptor(deviceId, message), ct);
                }
            }
            catch (Exception ex) when (ex is WebSocketException or JsonException)
            {
                _logger.LogWarning(ex, "Device {deviceId} connection failed.", deviceId);
            }
            finally
            {
                _devices.TryRemove(new(deviceId, socket));
            }
        }
    }
}
