using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Gizmo.Web.Api.Messaging
{
    /// <summary>
    /// Writes every command message as {"$type": assembly-qualified type name, "message": body} and
    /// reads it back into that type, so a message sent under its runtime type can be received
    /// under an interface such as ICommandMessage. Only types that implement ICommandMessage are
    /// created on read.
    /// </summary>
    public sealed class CommandMessageJsonConverter : JsonConverterFactory
    {
        private const string TYPE_PROPERTY = "$type";
        private const string MESSAGE_PROPERTY = "message";

        /// <summary>
        /// Holds one body-options copy per caller options instance, so the copy is built once; an
        /// entry goes when its options object is collected.
        /// </summary>
        private readonly ConditionalWeakTable<JsonSerializerOptions, JsonSerializerOptions> _bodyOptions = new();

        public override bool CanConvert(Type typeToConvert) => typeof(ICommandMessage).IsAssignableFrom(typeToConvert);

        public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
            (JsonConverter)Activator.CreateInstance(typeof(MessageConverter<>).MakeGenericType(typeToConvert), this);

        /// <summary>
        /// The caller's options without this factory, used for the message body itself.
        /// </summary>
        private JsonSerializerOptions BodyOptions(JsonSerializerOptions options) => _bodyOptions.GetValue(options, o =>
        {
            // The copy is editable even when the caller's options are already locked.
            var copy = new JsonSerializerOptions(o);
            // The body is serialized without this factory, so it is not wrapped again in
            // "$type"/"message" and does not recurse forever; ToList lets the loop remove items
            // while it iterates.
            foreach (var converter in copy.Converters.OfType<CommandMessageJsonConverter>().ToList())
                copy.Converters.Remove(converter);
            return copy;
        });

        private sealed class MessageConverter<T> : JsonConverter<T>
        {
            private readonly CommandMessageJsonConverter _factory;

            public MessageConverter(CommandMessageJsonConverter factory) => _factory = factory;

            public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            {
                // The whole value is buffered, so "$type" may come after "message".
                using var document = JsonDocument.ParseValue(ref reader);
                var root = document.RootElement;

                if (!root.TryGetProperty(TYPE_PROPERTY, out var typeName) || typeName.GetString() is not string name)
                    throw new JsonException($"Command message has no '{TYPE_PROPERTY}'.");

                // Expects the form Write produces, "Namespace.Type, AssemblyName"; null when the
                // type can't be loaded.
                var messageType = Type.GetType(name, throwOnError: false);
                // Only types that implement ICommandMessage and fit T are created, whatever
                // "$type" names.
                if (messageType == null || !typeof(ICommandMessage).IsAssignableFrom(messageType) || !typeToConvert.IsAssignableFrom(messageType))
                    throw new JsonException($"Command message type '{name}' is not supported.");

                if (!root.TryGetProperty(MESSAGE_PROPERTY, out var body))
                    throw new JsonException($"Command message has no '{MESSAGE_PROPERTY}'.");

                return (T)body.Deserialize(messageType, _factory.BodyOptions(options));
            }

            public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
            {
                // The runtime type, not T, so that type's own members are written and "$type"
                // names it.
                var messageType = value.GetType();
                writer.WriteStartObject();
                // Simple assembly name with no version or key.
                writer.WriteString(TYPE_PROPERTY, $"{messageType.FullName}, {messageType.Assembly.GetName().Name}");
                writer.WritePropertyName(MESSAGE_PROPERTY);
                JsonSerializer.Serialize(writer, value, messageType, _factory.BodyOptions(options));
                writer.WriteEndObject();
            }
        }
    }
}
