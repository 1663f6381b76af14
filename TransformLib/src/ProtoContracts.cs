namespace TransformLib
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using ProtoBuf;
    using ProtoBuf.Meta;

    /// <summary>
    /// Protocol buffers model of the types that are sent without a [ProtoContract]: each class gets
    /// its public read/write properties as fields, numbered in ordinal name order, so both ends
    /// of a connection infer the same contract; the subtypes a class names with [ProtoInclude] are
    /// sent as themselves; a property marked [ProtoIgnore] (a back reference) is left out.
    /// </summary>
    internal static class ProtoContracts
    {
        private static readonly object SYNC = new object();
        private static readonly HashSet<Type> Known = new HashSet<Type>();

        public static readonly RuntimeTypeModel Model = RuntimeTypeModel.Create();

        /// <summary>
        /// The value as protobuf-net can write it: a sequence becomes a list of its element type.
        /// </summary>
        public static object Prepare(object value)
        {
            var type = value.GetType();
            var elementType = ElementType(type);
            if (elementType != null && !type.IsArray && !(type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
                foreach (var item in (IEnumerable)value)
                    list.Add(item);
                value = list;
            }
            Ensure(value.GetType());
            return value;
        }

        public static void Ensure(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (IsSimple(type))
                return;

            var elementType = ElementType(type);
            if (elementType != null)
            {
                Ensure(elementType);
                return;
            }

            lock (SYNC)
            {
                // A subtype that its base class declares with [ProtoInclude] carries only its own properties.
                bool isSubType = type.BaseType?.GetCustomAttributes<ProtoIncludeAttribute>(false).Any(include => include.KnownType == type) == true;
                if (isSubType)
                    Ensure(type.BaseType);

                if (!Known.Add(type))
                    return;

                if (type.IsDefined(typeof(ProtoContractAttribute), false))
                {
                    Model.Add(type, true);
                    return;
                }

                var metaType = Model.Add(type, false);
                int tag = 1;
                foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance | (isSubType ? BindingFlags.DeclaredOnly : 0))
                    .Where(property => property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0 && IsSupported(property.PropertyType) && !property.IsDefined(typeof(ProtoIgnoreAttribute)))
                    .OrderBy(property => property.Name, StringComparer.Ordinal))
                {
                    metaType.Add(tag++, property.Name);
                    Ensure(property.PropertyType);
                }

                foreach (var include in type.GetCustomAttributes<ProtoIncludeAttribute>(false))
                {
                    Ensure(include.KnownType);
                    metaType.AddSubType(include.Tag, include.KnownType);
                }
            }
        }

        private static bool IsSimple(Type type) =>
            type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
            || type == typeof(TimeSpan) || type == typeof(Guid) || type == typeof(byte[]);

        /// <summary>
        /// Types a field can have: simple values, classes that can be made, and sequences of them.
        /// </summary>
        private static bool IsSupported(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (IsSimple(type))
                return true;
            var elementType = ElementType(type);
            if (elementType != null)
                return IsSupported(elementType);
            return type.IsClass && !type.IsAbstract && type != typeof(object) && type.GetConstructor(Type.EmptyTypes) != null;
        }

        private static Type ElementType(Type type)
        {
            if (type == typeof(string) || type == typeof(byte[]))
                return null;
            if (type.IsArray)
                return type.GetElementType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                return type.GetGenericArguments()[0];
            return type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))?.GetGenericArguments()[0];
        }
    }
}
