namespace System.ComponentModel.DataAnnotations;

/// <summary>
/// Display name of a type, member or enum value, with the resource key of its translation.
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public sealed class NameAttribute : Attribute
{
    public NameAttribute(string name, string resourceKey)
    {
        Name = name;
        ResourceKey = resourceKey;
    }

    public string Name { get; }

    public string ResourceKey { get; }
}

/// <summary>
/// Description of a type, member or enum value, with the resource key of its translation.
/// </summary>
[AttributeUsage(AttributeTargets.All)]
public sealed class ExtendedDescriptionAttribute : Attribute
{
    public ExtendedDescriptionAttribute(string description, string resourceKey)
    {
        Description = description;
        ResourceKey = resourceKey;
    }

    public string Description { get; }

    public string ResourceKey { get; }
}
