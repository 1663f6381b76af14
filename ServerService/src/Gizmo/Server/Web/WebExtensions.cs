using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Gizmo.Web.Api.Models;
using HDMIDevice;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;
using ServerService;

namespace Gizmo.Server.Web
{
    public static class WebExtensions
    {
        /// <summary>
        /// Adds the converters of the web API's JSON: companion command messages and pagination cursors.
        /// </summary>
        public static JsonSerializerOptions AddConverters(this JsonSerializerOptions options)
        {
            options.Converters.Add(new Gizmo.Web.Api.Messaging.CommandMessageJsonConverter());
            options.Converters.Add(new PaginationCursorJsonConverter());
            return options;
        }

        public static JsonHubProtocolOptions AddConverters(this JsonHubProtocolOptions options)
        {
            options.PayloadSerializerOptions.AddConverters();
            return options;
        }

        public static IApplicationBuilder MapWebSocketManager(this IApplicationBuilder app, PathString path, HDMIDeviceMessageExchangeService handler) =>
            app.MapWebSocketManager(path, (context, socket, ct) => handler.OnConnectedAsync(context, socket, ct));

        public static IApplicationBuilder MapWebSocketManager(this IApplicationBuilder app, PathString path, ManagerWebSocketHandler handler) =>
            app.MapWebSocketManager(path, (context, socket, ct) => handler.OnConnectedAsync(context, socket, ct));

        public static IApplicationBuilder MapWebSocketManager(this IApplicationBuilder app, PathString path, ClientWebSocketHandler handler) =>
            app.MapWebSocketManager(path, (context, socket, ct) => handler.OnConnectedAsync(context, socket, ct));

        /// <summary>
        /// Accepts web socket requests on the path and hands each socket to the handler until it returns.
        /// </summary>
        private static IApplicationBuilder MapWebSocketManager(this IApplicationBuilder app, PathString path, Func<Microsoft.AspNetCore.Http.HttpContext, WebSocket, CancellationToken, Task> handler)
        {
            return app.Map(path, branch => branch.Run(async context =>
            {
                if (!context.WebSockets.IsWebSocketRequest)
                {
                    context.Response.StatusCode = StatusCodes.Status400BadRequest;
                    return;
                }

                using var socket = await context.WebSockets.AcceptWebSocketAsync();
                await handler(context, socket, context.RequestAborted);
            }));
        }
    }

    /// <summary>
    /// Writes a pagination cursor as one URL-safe string (base64 of its JSON) and reads it back, the form in which it returns as a query value.
    /// </summary>
    public sealed class PaginationCursorJsonConverter : JsonConverter<PaginationCursor>
    {
        public override PaginationCursor Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return reader.TokenType == JsonTokenType.String ? Decode(reader.GetString()) : null;
        }

        public override void Write(Utf8JsonWriter writer, PaginationCursor value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(Encode(value));
        }

        public static string Encode(PaginationCursor cursor)
        {
            return Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(cursor)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static PaginationCursor Decode(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            var base64 = value.Replace('-', '+').Replace('_', '/');
            base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
            return JsonSerializer.Deserialize<PaginationCursor>(Encoding.UTF8.GetString(Convert.FromBase64String(base64)));
        }
    }

    /// <summary>
    /// NTFS junction points of the web module folders; on other systems the same role falls to directory links.
    /// </summary>
    public static class JunctionPoint
    {
        public static bool Exists(string path) => new DirectoryInfo(path).LinkTarget != null;

        public static string GetTarget(string path) => new DirectoryInfo(path).ResolveLinkTarget(true)?.FullName;
    }
}
