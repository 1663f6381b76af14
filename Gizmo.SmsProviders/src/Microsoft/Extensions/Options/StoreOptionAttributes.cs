namespace Microsoft.Extensions.Options;

/// <summary>
/// Key under which an options property is stored.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class StoreOptionKeyAttribute : Attribute
{
    public StoreOptionKeyAttribute(string key) => Key = key;

    public string Key { get; }
}

/// <summary>
/// Store group that holds the keys of an options class.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class StoreOptionsGroupAttribute : Attribute
{
    public StoreOptionsGroupAttribute(string groupName) => GroupName = groupName;

    public string GroupName { get; }
}

/// <summary>
/// Configuration section an options class is bound from.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class OptionsConfigurationSectionAttribute : Attribute
{
    public OptionsConfigurationSectionAttribute(string section) => Section = section;

    public string Section { get; }
}

/// <summary>
/// Options class used by a provider.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class StoreOptionsTypeAttribute : Attribute
{
    public StoreOptionsTypeAttribute(Type optionsType) => OptionsType = optionsType;

    public Type OptionsType { get; }
}

/// <summary>
/// A value an options property accepts; one attribute per value.
/// </summary>
[AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
public sealed class StoreOptionsAllowedValuesAttribute : Attribute
{
    public StoreOptionsAllowedValuesAttribute(params object[] values) => Values = values;

    public object[] Values { get; }
}
