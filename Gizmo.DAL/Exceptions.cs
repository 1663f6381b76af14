namespace Gizmo.DAL
{
    /// <summary>
    /// Thrown when no entity of the given type has the given key.
    /// </summary>
    public class EntityNotFoundException : Exception
    {
        public EntityNotFoundException() : base("Entity was not found.")
        {
        }

        public EntityNotFoundException(object id, Type entityType)
            : base($"{entityType?.Name} with id {FormatId(id)} was not found.")
        {
            Id = id;
            EntityType = entityType;
        }

        public object Id { get; }

        public Type EntityType { get; }

        private static string FormatId(object id) => id is object[] keys ? string.Join(",", keys) : id?.ToString();
    }

    /// <summary>
    /// Thrown when a value that must be unique for an entity type is already used.
    /// </summary>
    public class NonUniqueEntityValueException : Exception
    {
        public NonUniqueEntityValueException(string propertyName, object value, Type entityType)
            : base($"{entityType?.Name} {propertyName} value {value} is already in use.")
        {
            PropertyName = propertyName;
            Value = value;
            EntityType = entityType;
        }

        public string PropertyName { get; }

        public object Value { get; }

        public Type EntityType { get; }
    }
}
