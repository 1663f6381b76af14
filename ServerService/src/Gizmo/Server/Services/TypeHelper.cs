using System.Reflection;

namespace Gizmo.Server.Services
{
    public static class TypeHelper
    {
        /// <summary>
        /// Gets the type name with its assembly name only ("Namespace.Type, Assembly"), which <see cref="Type.GetType(string)"/> resolves back.
        /// </summary>
        public static string GetShortTypeName(this Type type)
        {
            return $"{type.FullName}, {type.Assembly.GetName().Name}";
        }

        /// <summary>
        /// Gets the concrete classes of the loaded assemblies that implement or derive from <typeparamref name="T"/>.
        /// </summary>
        public static IEnumerable<Type> GetTypes<T>()
        {
            var baseType = typeof(T);
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => !assembly.IsDynamic)
                .SelectMany(assembly =>
                {
                    try
                    {
                        return assembly.GetTypes();
                    }
                    catch (ReflectionTypeLoadException ex)
                    {
                        return ex.Types.Where(type => type != null);
                    }
                })
                .Where(type => type.IsClass && !type.IsAbstract && baseType.IsAssignableFrom(type));
        }
    }
}
