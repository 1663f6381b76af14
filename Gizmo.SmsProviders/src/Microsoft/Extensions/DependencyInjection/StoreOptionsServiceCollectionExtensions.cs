using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;

namespace Microsoft.Extensions.DependencyInjection;

/// <summary>
/// Binds the store options of providers and looks providers up by the GUID of their type.
/// </summary>
public static class StoreOptionsServiceCollectionExtensions
{
    private static readonly MethodInfo CONFIGURE_METHOD = typeof(OptionsConfigurationServiceCollectionExtensions)
        .GetMethod(nameof(OptionsConfigurationServiceCollectionExtensions.Configure), new[] { typeof(IServiceCollection), typeof(IConfiguration) })!;

    /// <summary>
    /// Binds the options type named by <see cref="StoreOptionsTypeAttribute"/> of every <typeparamref name="TProvider"/>
    /// implementation to the configuration section named by its <see cref="OptionsConfigurationSectionAttribute"/>.
    /// </summary>
    public static IServiceCollection AddStoreOptions<TProvider>(this IServiceCollection serviceCollection, IConfiguration configuration) where TProvider : IProvider
    {
        var optionsTypes = typeof(TProvider).Assembly.GetTypes()
            .Where(type => !type.IsAbstract && typeof(TProvider).IsAssignableFrom(type))
            .Select(type => type.GetCustomAttribute<StoreOptionsTypeAttribute>()?.OptionsType)
            .Where(type => type != null)
            .Distinct();

        foreach (var optionsType in optionsTypes)
        {
            var section = optionsType.GetCustomAttribute<OptionsConfigurationSectionAttribute>()?.Section ?? optionsType.Name;
            CONFIGURE_METHOD.MakeGenericMethod(optionsType).Invoke(null, new object[] { serviceCollection, configuration.GetSection(section) });
        }

        return serviceCollection;
    }

    /// <summary>
    /// Gets the implementation types of the registered <typeparamref name="T"/> services.
    /// </summary>
    public static IEnumerable<Type> GetServiceTypes<T>(this IServiceProvider serviceProvider)
        => serviceProvider.GetServices<T>().Where(service => service != null).Select(service => service.GetType()).Distinct();

    /// <summary>
    /// Gets the registered <typeparamref name="T"/> service whose type carries the specified GUID, or null.
    /// </summary>
    public static T GetService<T>(this IServiceProvider serviceProvider, Guid guid)
        => serviceProvider.GetServices<T>().FirstOrDefault(service => service != null && service.GetType().GUID == guid);
}
