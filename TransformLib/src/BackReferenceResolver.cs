namespace TransformLib
{
    using System;
    using System.Collections.Generic;
    using MessagePack;
    using MessagePack.Formatters;
    using MessagePack.Resolvers;

    /// <summary>
    /// Writes an object that is already being written further up the same graph (a back reference, such
    /// as an entity's navigation to its parent) as nil, so a graph with cycles can be written; every other
    /// value goes to the formatter of the serializable-fields resolver, else the typeless standard one.
    /// </summary>
    internal sealed class BackReferenceResolver : IFormatterResolver
    {
        public static readonly BackReferenceResolver Instance = new BackReferenceResolver();

        private static readonly IFormatterResolver inner = CompositeResolver.Create(SerializableFieldsResolver.Instance, TypelessContractlessStandardResolver.Instance);

        private BackReferenceResolver()
        {
        }

        public IMessagePackFormatter<T> GetFormatter<T>() => Cache<T>.Formatter;

        private static class Cache<T>
        {
            public static readonly IMessagePackFormatter<T> Formatter = Create();

            private static IMessagePackFormatter<T> Create()
            {
                var formatter = inner.GetFormatter<T>();
                if (formatter == null || typeof(T).IsValueType || typeof(T) == typeof(string) || typeof(T) == typeof(byte[]))
                    return formatter;
                return new BackReferenceFormatter<T>(formatter);
            }
        }
    }

    internal sealed class BackReferenceFormatter<T> : IMessagePackFormatter<T>
    {
        [ThreadStatic]
        private static HashSet<object> open;

        private readonly IMessagePackFormatter<T> inner;

        public BackReferenceFormatter(IMessagePackFormatter<T> inner)
        {
            this.inner = inner;
        }

        public void Serialize(ref MessagePackWriter writer, T value, MessagePackSerializerOptions options)
        {
            if (value == null)
            {
                inner.Serialize(ref writer, value, options);
                return;
            }

            open ??= new HashSet<object>(ReferenceEqualityComparer.Instance);
            if (!open.Add(value))
            {
                writer.WriteNil();
                return;
            }

            try
            {
                inner.Serialize(ref writer, value, options);
            }
            finally
            {
                open.Remove(value);
            }
        }

        public T Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options) => inner.Deserialize(ref reader, options);
    }
}
