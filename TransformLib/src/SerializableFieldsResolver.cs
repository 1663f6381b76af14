namespace TransformLib
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using MessagePack;
    using MessagePack.Formatters;

    /// <summary>
    /// Formats the program's own [Serializable] types by their fields, as their [NonSerialized]
    /// and [OptionalField] markings expect: every instance field except [NonSerialized] ones,
    /// written as a map by field name; reading creates the object without a constructor and
    /// leaves fields missing from the data at their default.
    /// </summary>
    internal sealed class SerializableFieldsResolver : IFormatterResolver
    {
        public static readonly SerializableFieldsResolver Instance = new SerializableFieldsResolver();

        public IMessagePackFormatter<T> GetFormatter<T>() => Cache<T>.Formatter;

        private static class Cache<T>
        {
            public static readonly IMessagePackFormatter<T> Formatter =
                typeof(T) == typeof(System.Security.Claims.Claim) ? (IMessagePackFormatter<T>)(object)new ClaimFormatter()
                : typeof(Exception).IsAssignableFrom(typeof(T)) && !typeof(T).IsAbstract ? new ExceptionFormatter<T>()
                : IsFieldSerialized(typeof(T)) ? new SerializableFieldsFormatter<T>() : null;
        }

        private static bool IsFieldSerialized(Type type)
        {
            if (!type.IsSerializable || type.IsEnum || type.IsPrimitive || type.IsArray || type.IsAbstract || type.IsInterface)
                return false;
            // Framework types keep their MessagePack formatters.
            return !IsFrameworkType(type);
        }

        internal static bool IsFrameworkType(Type type)
        {
            var assemblyName = type.Assembly.GetName().Name;
            return type.Assembly == typeof(object).Assembly || assemblyName.StartsWith("System.") || assemblyName.StartsWith("Microsoft.") || assemblyName.StartsWith("MessagePack");
        }
    }

    internal sealed class SerializableFieldsFormatter<T> : IMessagePackFormatter<T>
    {
        private static readonly FieldInfo[] Fields = GetFields(typeof(T));
        private static readonly Dictionary<string, FieldInfo> FieldsByKey = Fields.ToDictionary(Key);

        private static FieldInfo[] GetFields(Type type)
        {
            var fields = new List<FieldInfo>();
            for (var current = type; current != null && current != typeof(object); current = current.BaseType)
            {
                fields.AddRange(current.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(field => !field.IsNotSerialized));
            }
            return fields.ToArray();
        }

        // Private fields of a base class may share a name with a derived class field.
        private static string Key(FieldInfo field) => field.DeclaringType.Name + "." + field.Name;

        // Values of a sealed or value type are written as that type; others carry their type name.
        private static Type WireType(FieldInfo field) => field.FieldType.IsValueType || field.FieldType.IsSealed ? field.FieldType : typeof(object);

        public void Serialize(ref MessagePackWriter writer, T value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            writer.WriteMapHeader(Fields.Length);
            foreach (var field in Fields)
            {
                writer.Write(Key(field));
                MessagePackSerializer.Serialize(WireType(field), ref writer, field.GetValue(value), options);
            }
        }

        public T Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
                return default;

            object value = RuntimeHelpers.GetUninitializedObject(typeof(T));
            var count = reader.ReadMapHeader();
            for (int i = 0; i < count; i++)
            {
                var key = reader.ReadString();
                if (FieldsByKey.TryGetValue(key, out var field))
                    field.SetValue(value, MessagePackSerializer.Deserialize(WireType(field), ref reader, options));
                else
                    reader.Skip();
            }
            return (T)value;
        }
    }

    /// <summary>
    /// Formats exceptions by type (in the typeless envelope), message, stack trace and inner
    /// exception; the stack trace comes back as the remote stack trace.
    /// </summary>
    internal sealed class ExceptionFormatter<T> : IMessagePackFormatter<T>
    {
        public void Serialize(ref MessagePackWriter writer, T value, MessagePackSerializerOptions options)
        {
            if (value is not Exception exception)
            {
                writer.WriteNil();
                return;
            }

            writer.WriteArrayHeader(3);
            writer.Write(exception.Message);
            writer.Write(exception.StackTrace);
            MessagePackSerializer.Serialize(typeof(object), ref writer, exception.InnerException, options);
        }

        public T Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
                return default;

            reader.ReadArrayHeader();
            var message = reader.ReadString();
            var stackTrace = reader.ReadString();
            var inner = MessagePackSerializer.Deserialize(typeof(object), ref reader, options) as Exception;

            var exception = (Exception)(typeof(T).GetConstructor(new[] { typeof(string), typeof(Exception) })?.Invoke(new object[] { message, inner })
                ?? typeof(T).GetConstructor(new[] { typeof(string) })?.Invoke(new object[] { message })
                ?? RuntimeHelpers.GetUninitializedObject(typeof(T)));
            // An exception made without its message constructor still carries the message.
            typeof(Exception).GetField("_message", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(exception, message);
            if (stackTrace != null)
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.SetRemoteStackTrace(exception, stackTrace);
            return (T)(object)exception;
        }
    }

    /// <summary>
    /// Formats a claim by its type, value, value type and issuers; its Subject (the identity holding it,
    /// which holds the claim) is left out, so an identity with claims can be written.
    /// </summary>
    internal sealed class ClaimFormatter : IMessagePackFormatter<System.Security.Claims.Claim>
    {
        public void Serialize(ref MessagePackWriter writer, System.Security.Claims.Claim value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                writer.WriteNil();
                return;
            }

            writer.WriteArrayHeader(5);
            writer.Write(value.Type);
            writer.Write(value.Value);
            writer.Write(value.ValueType);
            writer.Write(value.Issuer);
            writer.Write(value.OriginalIssuer);
        }

        public System.Security.Claims.Claim Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.TryReadNil())
                return null;

            reader.ReadArrayHeader();
            return new System.Security.Claims.Claim(reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString(), reader.ReadString());
        }
    }
}
