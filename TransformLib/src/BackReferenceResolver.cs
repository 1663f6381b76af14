namespace TransformLib
{
    using System;
    using System.Buffers;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using MessagePack;
    using MessagePack.Formatters;
    using MessagePack.Resolvers;

    /// <summary>
    /// Writes an object that is already being written further up the same graph (a back reference, such
    /// as an entity's navigation to its parent) as nil, so a graph with cycles can be written; every other
    /// value goes to the formatter of the serializable-fields resolver, else the typeless standard one.
    /// A value of a class other than its member's declared class goes in the typeless envelope with its type name,
    /// and an object of the program's own classes written before goes as its number.
    /// </summary>
    internal sealed class BackReferenceResolver : IFormatterResolver
    {
        public static readonly BackReferenceResolver Instance = new BackReferenceResolver();

        private static readonly IFormatterResolver inner = CompositeResolver.Create(SerializableFieldsResolver.Instance, TypelessContractlessStandardResolver.Instance);

        private BackReferenceResolver()
        {
        }

        /// <summary>
        /// The numbered objects of the graph being written or read on this thread (see BackReferenceFormatter).
        /// </summary>
        [ThreadStatic]
        internal static Dictionary<object, int> Written;

        [ThreadStatic]
        internal static List<object> Read;

        public IMessagePackFormatter<T> GetFormatter<T>() => Cache<T>.Formatter;

        /// <summary>
        /// Forgets the numbered objects once a graph is written or read.
        /// </summary>
        internal static void Reset()
        {
            Written = null;
            Read = null;
        }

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
        // Extension type codes: MessagePack's typeless envelope, and the number of an object written before.
        private const sbyte Typeless = 100, Written = 101;

        // Objects of the program's own classes are numbered as they are written, in the same order
        // as they are read back, so another reference to one is written as its number and read back
        // as the same object (a bundle line and the lines that name it as their BundleLine).
        // Framework classes and anonymous types are left out: the typeless formatter reads some of them without their formatter.
        private static readonly bool Numbered = typeof(T).IsClass && !SerializableFieldsResolver.IsFrameworkType(typeof(T))
            && !typeof(T).IsDefined(typeof(CompilerGeneratedAttribute), false);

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

            if (BackReferenceResolver.Written != null && BackReferenceResolver.Written.TryGetValue(value, out int number))
            {
                writer.WriteExtensionFormat(new ExtensionResult(Written, BitConverter.GetBytes(number)));
                return;
            }

            open ??= new HashSet<object>(ReferenceEqualityComparer.Instance);
            if (!open.Add(value))
            {
                writer.WriteNil();
                return;
            }

            // A value of another class than T goes with its type name, as its own class's formatter.
            bool typeless = typeof(T).IsClass && typeof(T) != typeof(object) && value.GetType() != typeof(T);
            try
            {
                if (typeless)
                    TypelessFormatter.Instance.Serialize(ref writer, value, options);
                else
                    inner.Serialize(ref writer, value, options);
            }
            finally
            {
                open.Remove(value);
            }

            if (Numbered && !typeless)
            {
                BackReferenceResolver.Written ??= new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
                BackReferenceResolver.Written.Add(value, BackReferenceResolver.Written.Count);
            }
        }

        public T Deserialize(ref MessagePackReader reader, MessagePackSerializerOptions options)
        {
            if (reader.NextMessagePackType == MessagePackType.Extension)
            {
                sbyte code = reader.CreatePeekReader().ReadExtensionFormatHeader().TypeCode;
                if (code == Written)
                    return (T)BackReferenceResolver.Read[BitConverter.ToInt32(reader.ReadExtensionFormat().Data.ToArray())];
                if (code == Typeless)
                    return (T)TypelessFormatter.Instance.Deserialize(ref reader, options);
            }

            T value = inner.Deserialize(ref reader, options);
            if (Numbered && value != null)
                (BackReferenceResolver.Read ??= new List<object>()).Add(value);
            return value;
        }
    }
}
