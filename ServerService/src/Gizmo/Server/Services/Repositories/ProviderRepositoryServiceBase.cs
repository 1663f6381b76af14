/*
 * Base for repositories of pluggable providers of type TProvider. It finds the provider types
 * registered with the service provider and builds a metadata model for each by reflecting over its
 * attributes. It also resolves provider instances by GUID and reads or writes each provider's
 * stored options. Metadata is rebuilt by reflection on every enumeration, and the GUID lookup and
 * both options methods scan it each time. Failures throw ProviderException with an error code:
 * NotFound for unknown metadata, NotInitialized for an unresolved instance or options type, and
 * NoOptions when a provider declares no options type.
 */
using Gizmo.Server.Exceptions;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
namespace Gizmo.Server.Services.Repositories;

public abstract class ProviderRepositoryServiceBase<TProvider> : IProviderRepositoryService
where TProvider : IProvider
{
    private readonly IServiceProvider _serviceProvider;
    readonly IOptionsStoreService _optionsStoreService;
    readonly ILogger _logger;
    private readonly IAssemblyResourcesLocalizationService _localizationService;

    public ProviderRepositoryServiceBase(IOptionsStoreService optionsStoreService,
        IServiceProvider serviceProvider, IAssemblyResourcesLocalizationService assemblyResourcesLocalizationService,
        ILogger logger)
    {
        _serviceProvider = serviceProvider;
        _optionsStoreService = optionsStoreService;
        _logger = logger;
        _localizationService = assemblyResourcesLocalizationService;
    }

    private IServiceProvider ServiceProvider { get => _serviceProvider; }
    private IOptionsStoreService OptionsStoreService => _optionsStoreService;
    private ILogger Logger => _logger;

    /// <summary>
    /// Lazy iterator. Types whose GUID is Guid.Empty, or that lack NameAttribute, are logged and
    /// skipped, so they never appear in metadata and cannot be found by MetaDataGet(Guid). The
    /// description and options-type attributes are optional; without the options-type attribute,
    /// OptionsType is null.
    /// </summary>
    public virtual IEnumerable<PaymentProviderMetadataModel> MetaDataGet()
    {
        foreach (var providerType in ServiceProvider.GetServiceTypes<TProvider>())
        {

            if (providerType is null)
                continue;

            var providerGuidAttr = providerType.GUID;
            if (providerGuidAttr == Guid.Empty)
            {
                Logger.LogWarning("Found provider without guid attribute, provider type {providerType}", providerType);
                continue;
            }

            var nameAttr = providerType.GetCustomAttribute<NameAttribute>();
            if (nameAttr is null)
            {
                Logger.LogWarning("Found provider unnamed provider, provider type: {type}", providerType);
                continue;
            }

            var descriptionAttr = providerType.GetCustomAttribute<ExtendedDescriptionAttribute>();
            var name = _localizationService.GetLocalizedStringValue(providerType, nameAttr);
            var description = _localizationService.GetLocalizedStringValue(providerType, descriptionAttr);
            var storeOptionsTypeAttr = providerType.GetCustomAttribute<StoreOptionsTypeAttribute>();

            yield return new PaymentProviderMetadataModel(TypeHelper.GetShortTypeName(providerType), name, providerType.GUID)
            {
                Description = description,
                OptionsType = storeOptionsTypeAttr is not null ? TypeHelper.GetShortTypeName(storeOptionsTypeAttr.OptionsType) : null
            };
        }
        yield break;
    }

    /// <summary>
    /// Linear search over freshly enumerated metadata; the first provider with a matching GUID
    /// wins.
    /// </summary>
    public virtual PaymentProviderMetadataModel MetaDataGet(Guid guid) => MetaDataGet()
        .Where(provider => provider.Guid == guid)
        .FirstOrDefault() ?? throw new ProviderException(ProviderExceptionErrorCode.NotFound);

    /// <summary>
    /// A null result from the service provider is reported as NotInitialized, which is distinct
    /// from the NotFound raised by the metadata lookup.
    /// </summary>
    public virtual TProvider Get(Guid guid) => ServiceProvider.GetService<TProvider>(guid)
        ?? throw new ProviderException(ProviderExceptionErrorCode.NotInitialized);

    public virtual Task<StoreOptionsReadPack> OptionsReadAsync(Guid guid,
        CancellationToken cancellationToken = default)
    {
        var metadata = MetaDataGet(guid);
        if (metadata.OptionsType is null)
            throw new ProviderException(ProviderExceptionErrorCode.NoOptions);

        var optionsTypeName = metadata?.OptionsType!;
        // Type.GetType returns null for a name it cannot resolve, and that case is reported as
        // NotInitialized rather than NoOptions.
        if(Type.GetType(optionsTypeName) is not Type optionsType)
            throw new ProviderException(ProviderExceptionErrorCode.NotInitialized);

        return OptionsStoreService.ReadAsync(optionsType, cancellationToken);
    }

    public virtual Task OptionsWriteAsync(Guid guid, Dictionary<string, string> values,
        CancellationToken cancellationToken = default)
    {
        var metadata = MetaDataGet(guid);
        if (metadata.OptionsType is null)
            throw new ProviderException(ProviderExceptionErrorCode.NoOptions);

        var optionsTypeName = metadata?.OptionsType!;
        // Unlike the read path, the options type name is passed on as a string without being
        // resolved to a Type here.
        var pack = new StoreOptionsWritePack(optionsTypeName, values);
        return OptionsStoreService.WriteAsync(pack, cancellationToken);
    }

    /// <summary>
    /// Explicit interface member, so non-generic callers get the same provider typed as IProvider.
    /// </summary>
    IProvider IProviderRepositoryService.Get(Guid guid) => Get(guid);
}
