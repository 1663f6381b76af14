/*
 * Stores options classes as name/value rows in the Settings table and rebuilds them from those
 * rows. Reflection describes each options type: a property that carries both a store option key
 * attribute and a name attribute becomes option metadata, and the type's group attribute names the
 * row group. A write turns an options instance, or a pack of string values keyed by option key,
 * into rows that are inserted or updated in one transaction. It then drops the cached instance for
 * that type and raises Changed. A typed read loads the group's rows, converts each string to its
 * property type and caches the built instance in the memory cache under the options type.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using Microsoft.EntityFrameworkCore;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Gizmo.Server.Services
{
    [Register(typeof(IOptionsStoreService))]
    public sealed class DatabaseOptionsStoreService : IOptionsStoreService
    {
        private readonly IGizmoDbContextProvider _dbContextProvider;

        /// <summary>
        /// Holds built options instances keyed by their options Type. The write path removes an
        /// entry so that the next typed read rebuilds it from the database.
        /// </summary>
        private readonly IMemoryCache _memoryCache;

        private readonly IAssemblyResourcesLocalizationService _localizationService;

        /// <summary>
        /// Per-type cache of public instance properties, so reflection over a type's properties
        /// runs once rather than on every read and write.
        /// </summary>
        private readonly ConcurrentDictionary<Type, PropertyInfo[]> _typePropertyInfoCache = new ConcurrentDictionary<Type, PropertyInfo[]>();

        public DatabaseOptionsStoreService(
            IGizmoDbContextProvider dbContextProvider,
            IMemoryCache memoryCache,
            IAssemblyResourcesLocalizationService assemblyResourcesLocalizationService)
        {
            _dbContextProvider = dbContextProvider;
            _memoryCache = memoryCache;
            _localizationService = assemblyResourcesLocalizationService;
        }

        /// <summary>
        /// Raised after a write has been saved and committed and the cached instance removed. It is
        /// not raised when the write throws.
        /// </summary>
        public event EventHandler<EventArgs>? Changed;

        private IEnumerable<StoreOptionMetadata> OptionsMetadataGet<TType>() where TType : class
        {
            return OptionsMetadataGet(typeof(TType));
        }

        /// <summary>
        /// Lazy iterator, so metadata is produced as the caller enumerates. Properties without a
        /// key attribute or a name attribute are skipped. SingleOrDefault throws if a property
        /// carries two key or two name attributes.
        /// </summary>
        private IEnumerable<StoreOptionMetadata> OptionsMetadataGet(Type type)
        {
            var properties = GetProperties(type);

            foreach (var property in properties)
            {
                var attributes = property.GetCustomAttributes(true);

                var attribOptionKey = attributes.OfType<StoreOptionKeyAttribute>().SingleOrDefault();

                if (attribOptionKey is null)
                {
                    continue;
                }

                var attribName = attributes.OfType<System.ComponentModel.DataAnnotations.NameAttribute>().SingleOrDefault();

                if (attribName is null)
                {
                    continue;
                }

                var attribDescription = attributes.OfType<System.ComponentModel.DataAnnotations.ExtendedDescriptionAttribute>().FirstOrDefault();

                // Only the attribute declared on the property itself is read (inherit is false). A
                // missing attribute leaves DefaultValue null.
                var attribDefaultValue = property.GetCustomAttributes(typeof(DefaultValueAttribute), false).OfType<DefaultValueAttribute>().SingleOrDefault();

                // Flattens the values of every allowed-values attribute on the property. An enum
                // value takes its localized name and description from the attributes on its enum
                // field, and any other value keeps only its ToString text.
                var allowedValues = property.GetCustomAttributes<StoreOptionsAllowedValuesAttribute>().SelectMany(att => (object[])att.Values).Select(v =>
                {
                    var type = v.GetType();
                    if (type.IsEnum)
                    {
                        var name = Enum.GetName(type, v);
                        if (name != null)
                        {
                            FieldInfo? fi = type.GetField(name);

                            if (fi != null)
                            {
                                var attName = fi.GetCustomAttribute<System.ComponentModel.DataAnnotations.NameAttribute>();
                                var attDescription = fi.GetCustomAttribute<System.ComponentModel.DataAnnotations.ExtendedDescriptionAttribute>();

                                return new StoreOptionAllowedValueMetadata()
                                {
                                    Name = _localizationService.GetLocalizedStringValue(type, attName),
                                    Description = _localizationService.GetLocalizedStringValue(type, attDescription),
                                    Value = v?.ToString() ?? string.Empty
                                };
                            }
                        }
                    }

                    return new StoreOptionAllowedValueMetadata()
                    {
                        Value = v?.ToString() ?? string.Empty
                    };
                }).DistinctBy(meta => meta.Value).Where(meta => !string.IsNullOrWhiteSpace(meta.Value)).ToList();

                // Key keeps the casing declared in the attribute. That key is the one written to
                // the Name column and looked up again on read.
                yield return new StoreOptionMetadata()
                {
                    Key = attribOptionKey.Key,
                    Name = _localizationService.GetLocalizedStringValue(type, attribName)!,
                    Description = _localizationService.GetLocalizedStringValue(type, attribDescription),
                    DefaultValue = attribDefaultValue?.Value?.ToString(),
                    ValueTypeName = property.PropertyType.FullName ?? string.Empty,
                    ValuePropertyName = property.Name,
                    AllowedValues = allowedValues
                };
            }
        }

        /// <summary>
        /// Looks up the property that carries this option's key on the instance's runtime type and
        /// copies its current value into the out parameter. The caller uses only that out value.
        /// </summary>
        private bool OptionTryGetValue(StoreOptionMetadata optionKeyMetadata, object instance, out object? value)
        {
            if (instance is null)
            {
                throw new ArgumentNullException(nameof(instance));
            }

            if (optionKeyMetadata is null)
            {
                throw new ArgumentNullException(nameof(optionKeyMetadata));
            }

            value = null;

            if (OptionTryGetProperty(instance.GetType(), optionKeyMetadata, out var propertyInfo))
            {
                value = propertyInfo.GetValue(instance);
            }

            return false;
        }

        private bool OptionTryGetProperty(Type type, StoreOptionMetadata optionKeyMetadata, [NotNullWhen(true)] out PropertyInfo? propertyInfo)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            if (optionKeyMetadata is null)
            {
                throw new ArgumentNullException(nameof(optionKeyMetadata));
            }

            var properties = GetProperties(type);

            // Keys are compared after ToLower, so "Port" matches "port". SingleOrDefault throws if
            // two properties declare keys that differ only in case.
            propertyInfo = properties.Where(property => property.GetCustomAttributes(true).OfType<StoreOptionKeyAttribute>().Any(optionKeyAttribute => optionKeyAttribute.Key.ToLower() == optionKeyMetadata.Key.ToLower())).SingleOrDefault();

            return propertyInfo != null;
        }

        private IEnumerable<PropertyInfo> GetProperties(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            // GetOrAdd may run the factory more than once when two threads race. Both runs give
            // the same property list, so the stored array is equivalent either way.
            return _typePropertyInfoCache.GetOrAdd(type, key => key.GetProperties(BindingFlags.Public | BindingFlags.Instance));
        }

        /// <summary>
        /// Converts the instance into a write pack: each option key maps to the property's value
        /// rendered with ToString, or null. The work is then delegated to the pack-based overload,
        /// which resolves the type again from its short name.
        /// </summary>
        public Task WriteAsync<TOptions>(TOptions options, CancellationToken cancellationToken = default) where TOptions : class, IStoreOptions
        {
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            var type = options.GetType();

            var shortTypeName = type.GetShortTypeName();

            var optionsMeta = OptionsMetadataGet(type);

            // ToDictionary throws if two properties declare the same key. It would also throw if
            // the declared keys are "Port" and "port", because the dictionary compares keys
            // exactly.
            var optionsValueStore = optionsMeta.ToDictionary(x => x.Key, x =>
            {
                OptionTryGetValue(x, options, out var value);

                return value?.ToString();
            });

            return WriteAsync(new StoreOptionsWritePack(shortTypeName, optionsValueStore), cancellationToken);
        }

        public async Task WriteAsync(StoreOptionsWritePack optionsPack, CancellationToken cancellationToken)
        {
            if (optionsPack == null)
            {
                throw new ArgumentNullException(nameof(optionsPack));
            }

            // Passes ignoreCase true, so the type name in the pack is matched without regard to
            // case. An unknown name yields null rather than throwing.
            var optionsType = Type.GetType(optionsPack.OptionsType, false, true);

            if (optionsType == null)
            {
                throw new ArgumentException("Could not obtain options pack type.", nameof(optionsPack.OptionsType));
            }

            var groupAttribute = optionsType.GetCustomAttribute<StoreOptionsGroupAttribute>();

            if (groupAttribute == null)
            {
                throw new ArgumentException("Options group attribute not set.");
            }

            // The declared keys act as a whitelist for the incoming pack values.
            var optionKeyNames = OptionsMetadataGet(optionsType).Select(x => x.Key).ToArray();

            // Every row change in the loop is saved by one SaveChangesAsync inside one
            // transaction. If any step throws, the transaction is disposed without Commit and
            // nothing of this pack is kept.
            using (var cx = (DefaultDbContext)_dbContextProvider.GetDbNonProxyContext())
            {
                using var trx = cx.Database.BeginTransaction();

                foreach (var pair in optionsPack.Values)
                {
                    // Keys not declared on the options type are skipped without error. The match
                    // ignores case, and the row takes the casing of the declared option key.
                    if (optionKeyNames.Contains(pair.Key, StringComparer.InvariantCultureIgnoreCase))
                    {
                        var optionKey = optionKeyNames.First(k => string.Equals(k, pair.Key, StringComparison.InvariantCultureIgnoreCase));
                        var optionValue = pair.Value;

                        // Name and group are matched without regard to case (the database's collation ignores it).
                        // SingleOrDefaultAsync throws if two rows differ only in casing.
                        string groupName = groupAttribute.GroupName;
                        var setting = await cx.Settings
                            .Where(setting => setting.Name == optionKey && setting.GroupName == groupName)
                            .SingleOrDefaultAsync(cancellationToken);

                        // A missing row becomes a new entity. Id 0 marks it for insert, and any
                        // loaded row is marked modified so that all its columns are updated.
                        var settingEntity = setting ?? new Setting();

                        cx.Entry(settingEntity).State = settingEntity.Id == 0 ? Microsoft.EntityFrameworkCore.EntityState.Added : Microsoft.EntityFrameworkCore.EntityState.Modified;

                        settingEntity.Name = optionKey;
                        settingEntity.GroupName = groupAttribute.GroupName;
                        settingEntity.Value = optionValue;
                    }
                }

                // Save happens before Commit, so the rows become visible only together once the
                // commit succeeds.
                await cx.SaveChangesAsync(cancellationToken);
                trx.Commit();
            }

            // Runs only after a successful commit, so a failed write leaves any cached instance in
            // place.
            _memoryCache.Remove(optionsType);

            this.Changed?.Invoke(this, EventArgs.Empty);
        }

        private static readonly Type GENERIC_NULLABLE_TYPE = typeof(Nullable<>);

        private static readonly Type STRING_TYPE = typeof(string);

        /// <summary>
        /// The first call for a type builds the instance from the database. Later calls return the
        /// same cached object until a write for that type removes it.
        /// </summary>
        public async Task<TOptions> ReadAsync<TOptions>(CancellationToken cancellationToken) where TOptions : class, IStoreOptions, new()
        {
            var optionsType = typeof(TOptions);

            var result = await _memoryCache.GetOrCreateAsync(optionsType, async entry =>
             {
                 var optionsInstance = new TOptions();

                 // Each entry pairs option metadata with the stored value. The metadata key is
                 // then used to find the target property on TOptions.
                 foreach (var valuePair in (await ReadAsync(optionsType, cancellationToken)).ValueStore)
                 {
                     if (OptionTryGetProperty(optionsType, valuePair.Key, out var property))
                     {
                         var isNullable = property.PropertyType.IsGenericType;

                         var isGenericNullable = isNullable ? property.PropertyType.GetGenericTypeDefinition() == GENERIC_NULLABLE_TYPE : false;

                         var readValueWrapper = valuePair.Value;

                         // A missing row gives null here, so the property falls back to its
                         // default value below.
                         object? value = readValueWrapper.Existed ? readValueWrapper.Value : null;

                         // Only non-string properties are converted, and the conversion uses the
                         // invariant culture. An int option stored as "12" becomes 12. A stored
                         // "abc" raises one of the caught exceptions and becomes null.
                         if (readValueWrapper.Existed && property.PropertyType != STRING_TYPE && value != null)
                         {

                             var converter = TypeDescriptor.GetConverter(property.PropertyType);

                             if (converter.CanConvertFrom(STRING_TYPE))
                             {
                                 try
                                 {
                                     value = converter.ConvertFrom(null, CultureInfo.InvariantCulture, value);
                                 }
                                 catch (Exception exc) when (exc is NotSupportedException || exc is FormatException || exc is ArgumentException)
                                 {
                                     value = null;
                                 }
                             }
                         }

                         // A value that is null after lookup and conversion takes the property's
                         // DefaultValue attribute. A missing row or an unparsable "abc" on a
                         // property declared with default 30 both end up as 30.
                         if (value is null)
                         {
                             value = property.GetCustomAttribute<DefaultValueAttribute>()?.Value;
                         }

                         try
                         {
                             property.SetValue(optionsInstance, value);
                         }
                         catch
                         {
                         }
                     }
                 }

                 return optionsInstance;
             });

            return result;
        }

        /// <summary>
        /// Resolves the type from its name with Type.GetType's default, case-sensitive matching,
        /// then delegates to the Type overload. A name that resolves to no type throws.
        /// </summary>
        public Task<StoreOptionsReadPack> ReadAsync(string type, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(type))
            {
                throw new ArgumentNullException(nameof(type));
            }

            var optionsType = Type.GetType(type);

            if (optionsType == null)
            {
                throw new ArgumentNullException(nameof(optionsType), "Specified option type:" + type + " not found.");
            }

            return ReadAsync(optionsType, cancellationToken);
        }

        /// <summary>
        /// Builds an untyped read pack: every declared option is paired with whether a row existed
        /// for its key in the type's group and, if so, the stored string.
        /// </summary>
        public async Task<StoreOptionsReadPack> ReadAsync(Type type, CancellationToken cancellationToken)
        {
            var optionsGroupAttribute = type.GetCustomAttribute<StoreOptionsGroupAttribute>();

            if (optionsGroupAttribute == null)
            {
                throw new ArgumentException("Group name attribute not set.");
            }

            var optionsConfigSectionAttribute = type.GetCustomAttribute<OptionsConfigurationSectionAttribute>();

            var optionsMeta = OptionsMetadataGet(type);

            using var cx = (DefaultDbContext)_dbContextProvider.GetDbNonProxyContext();

            // The group name is compared in lower case on both sides. ToDictionaryAsync throws if
            // the group has two rows with the same Name.
            var settingValues = await cx.Settings.Where(setting => setting.GroupName.ToLower() == optionsGroupAttribute.GroupName.ToLower())
                .Select(setting => new { setting.Name, setting.Value })
                .ToDictionaryAsync(setting => setting.Name, setting => setting.Value, cancellationToken);

            // The lookup by key is exact, matching the declared casing that the write path stores.
            // An option with no row gets Existed false and a null Value.
            var valueStore = optionsMeta.ToDictionary(v => v, v => new StoreOptionReadValue() { Existed = settingValues.TryGetValue(v.Key, out var value), Value = value });

            // The config section is null when the type has no section attribute.
            return new StoreOptionsReadPack(type.GetShortTypeName(), optionsGroupAttribute.GroupName, optionsConfigSectionAttribute?.Section, valueStore);
        }

        /// <summary>
        /// Reads a pack for each type that TypeHelper yields for IStoreOptions. A type without a
        /// group attribute makes its read throw, and that fault is surfaced by Task.WhenAll.
        /// </summary>
        public async Task<IEnumerable<StoreOptionsReadPack>> ReadAllAsync(CancellationToken cancellationToken)
        {
            var types = TypeHelper.GetTypes<IStoreOptions>().ToArray();            

            // Each read is started by this Select when WhenAll enumerates it. The reads run
            // concurrently, and each one opens its own database context.
            var jobs = types.Select(type => ReadAsync(type, cancellationToken));

            var results = await Task.WhenAll(jobs);

            return results.ToArray();
        }
    }
}
