using System.Text.Json.Serialization;

namespace Microsoft.Extensions.Options
{
    /// <summary>
    /// Values to write to the options type named by <see cref="OptionsType"/> (its short type name), by option key.
    /// </summary>
    public sealed class StoreOptionsWritePack
    {
        public StoreOptionsWritePack()
        {
        }

        public StoreOptionsWritePack(string optionsType, Dictionary<string, string> values)
        {
            OptionsType = optionsType;
            Values = values;
        }

        public string OptionsType { get; set; }

        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Stored values of one options type with the metadata of each option.
    /// </summary>
    public sealed class StoreOptionsReadPack
    {
        public StoreOptionsReadPack(string optionsType, string groupName, string section, Dictionary<StoreOptionMetadata, StoreOptionReadValue> valueStore)
        {
            OptionsType = optionsType;
            GroupName = groupName;
            Section = section;
            ValueStore = valueStore;
        }

        public string OptionsType { get; }

        public string GroupName { get; }

        /// <summary>
        /// Configuration section the options type binds to, if any.
        /// </summary>
        public string Section { get; }

        [JsonIgnore]
        public Dictionary<StoreOptionMetadata, StoreOptionReadValue> ValueStore { get; }

        /// <summary>
        /// The value store as a list, the form it is sent in.
        /// </summary>
        public IEnumerable<StoreOptionValue> Options => ValueStore.Select(pair => new StoreOptionValue(pair.Key, pair.Value));
    }

    public sealed class StoreOptionReadValue
    {
        /// <summary>
        /// True when a setting row for the option existed.
        /// </summary>
        public bool Existed { get; set; }

        public string Value { get; set; }
    }

    public sealed record StoreOptionValue(StoreOptionMetadata Metadata, StoreOptionReadValue Value);

    public sealed class StoreOptionMetadata
    {
        public string Key { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string DefaultValue { get; set; }

        public string ValueTypeName { get; set; }

        public string ValuePropertyName { get; set; }

        public List<StoreOptionAllowedValueMetadata> AllowedValues { get; set; }
    }

    public sealed class StoreOptionAllowedValueMetadata
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string Value { get; set; }
    }
}
