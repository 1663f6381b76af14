/*
 * Makes the provider repository base available for ISmsProvider implementations. The constructor
 * hands the options store, service provider, localization service and typed logger to the base
 * class and adds no behaviour of its own.
 */
using Microsoft.Extensions.Logging;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.SmsProviders;
using Microsoft.Extensions.Options;
using System.Text.Json;

namespace Gizmo.Server.Services.Repositories;

[Register]
public sealed class SMSProviderService : ProviderRepositoryServiceBase<ISmsProvider>
{
    public SMSProviderService(
        IOptionsStoreService optionsStoreService,
        IServiceProvider serviceProvider,
        IAssemblyResourcesLocalizationService assemblyResourcesLocalizationService,
        ILogger<SMSProviderService> logger)
        : base(optionsStoreService, serviceProvider, assemblyResourcesLocalizationService, logger)
    {

    }

}
