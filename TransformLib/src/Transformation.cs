namespace TransformLib
{
    using System.IO;
    using MessagePack;
    using MessagePack.Resolvers;

    /// <summary>
    /// Turns objects into byte buffers and back, for messages, settings and stored values.
    /// </summary>
    public static class Transformation
    {
        private static readonly MessagePackSerializerOptions Options = MessagePackSerializer.Typeless.DefaultOptions
            .WithResolver(CompositeResolver.Create(SerializableFieldsResolver.Instance, TypelessContractlessStandardResolver.Instance));

        /// <summary>
        /// Serializes any object graph together with its type names, so DeSerialize gives back the
        /// same types. The program's [Serializable] types are written by their fields.
        /// </summary>
        public static byte[] Serialize(object value)
        {
            return MessagePackSerializer.Typeless.Serialize(value, Options);
        }

        public static T DeSerialize<T>(byte[] buffer)
        {
            return (T)MessagePackSerializer.Typeless.Deserialize(buffer, Options);
        }

        /// <summary>
        /// Serializes a value in protocol buffers format (protobuf-net contracts).
        /// </summary>
        public static byte[] ProtoSerialize(object value)
        {
            using (var stream = new MemoryStream())
            {
                ProtoBuf.Serializer.NonGeneric.Serialize(stream, value);
                return stream.ToArray();
            }
        }
    }
}
