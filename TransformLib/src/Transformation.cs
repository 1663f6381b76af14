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
            .WithResolver(BackReferenceResolver.Instance);

        /// <summary>
        /// Serializes any object graph together with its type names, so DeSerialize gives back the
        /// same types. The program's [Serializable] types are written by their fields.
        /// </summary>
        public static byte[] Serialize(this object value)
        {
            try
            {
                return MessagePackSerializer.Typeless.Serialize(value, Options);
            }
            finally
            {
                BackReferenceResolver.Reset();
            }
        }

        public static T DeSerialize<T>(this byte[] buffer)
        {
            try
            {
                return (T)MessagePackSerializer.Typeless.Deserialize(buffer, Options);
            }
            finally
            {
                BackReferenceResolver.Reset();
            }
        }

        /// <summary>
        /// Serializes a value in protocol buffers format: [ProtoContract] types by their contract,
        /// other classes by their public read/write properties; a sequence goes as a list.
        /// </summary>
        public static byte[] ProtoSerialize(object value)
        {
            using (var stream = new MemoryStream())
            {
                ProtoContracts.Model.Serialize(stream, ProtoContracts.Prepare(value));
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Reads what ProtoSerialize wrote; a sequence is read as List&lt;T&gt; or T[].
        /// </summary>
        public static T ProtoDeSerialize<T>(byte[] buffer)
        {
            ProtoContracts.Ensure(typeof(T));
            using (var stream = new MemoryStream(buffer))
            {
                return (T)ProtoContracts.Model.Deserialize(stream, null, typeof(T));
            }
        }
    }
}
