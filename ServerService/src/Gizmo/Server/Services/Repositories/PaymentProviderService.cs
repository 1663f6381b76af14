/*
 * Payment provider repository, with all behaviour inherited from ProviderRepositoryServiceBase for
 * IPaymentProvider.
 */
using Gizmo.PaymentProviders;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

using System;

namespace Gizmo.Server.Services.Repositories;

[Register]
public sealed class PaymentProviderService : ProviderRepositoryServiceBase<IPaymentProvider>
{
    /// <summary>
    /// Passes each dependency straight to the base class and adds no state of its own.
    /// </summary>
    public PaymentProviderService(IOptionsStoreService optionsStoreService, IServiceProvider serviceProvider, IAssemblyResourcesLocalizationService assemblyResourcesLocalizationService, ILogger<PaymentProviderService> logger)
         : base(optionsStoreService, serviceProvider, assemblyResourcesLocalizationService, logger)
    { }
}
