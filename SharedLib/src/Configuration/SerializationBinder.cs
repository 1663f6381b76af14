namespace SharedLib.Configuration
{
    using System;
    using System.Linq;

    /// <summary>
    /// Binds the types of a settings file written by another version of the library: a type is
    /// looked up by its full name in the loaded assemblies, whatever assembly version is named.
    /// </summary>
    public class SerializationBinder : System.Runtime.Serialization.SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            return Type.GetType(typeName)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(typeName)).FirstOrDefault(type => type != null)
                ?? Type.GetType($"{typeName}, {assemblyName}", true);
        }
    }
}
