namespace SharedLib
{
    using System;
    using System.Linq;
    using System.Reflection;
    using System.Text;

    /// <summary>
    /// Helpers shared by the catalogue models.
    /// </summary>
    public static class SharedFunctions
    {
        /// <summary>
        /// Held while the process environment carries an item's variables.
        /// </summary>
        public static readonly object ENVIRONMENT_LOCK = new object();

        /// <summary>
        /// Sets a process environment variable for each readable text or number property of the
        /// item, named after the property, so item texts can refer to them as %Name%.
        /// </summary>
        public static void SetVariables(object item)
        {
            foreach (var property in VariableProperties(item))
                Environment.SetEnvironmentVariable(property.Name, Convert.ToString(property.GetValue(item)));
        }

        /// <summary>
        /// Removes the variables SetVariables set for the item.
        /// </summary>
        public static void UnsetVariables(object item)
        {
            foreach (var property in VariableProperties(item))
                Environment.SetEnvironmentVariable(property.Name, null);
        }

        private static PropertyInfo[] VariableProperties(object item) =>
            item.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(property => property.CanRead && property.GetIndexParameters().Length == 0
                    && (property.PropertyType == typeof(string) || property.PropertyType.IsPrimitive)
                    && !property.Name.StartsWith("EV"))
                .ToArray();
    }

    public static class RandomGenerator
    {
        /// <summary>
        /// A random text of the given length whose characters have codes from minimum to maximum
        /// (65 to 90 gives A to Z).
        /// </summary>
        public static string RandomString(int length, int minimum, int maximum)
        {
            var builder = new StringBuilder(length);
            for (int i = 0; i < length; i++)
                builder.Append((char)Random.Shared.Next(minimum, maximum + 1));
            return builder.ToString();
        }
    }
}
