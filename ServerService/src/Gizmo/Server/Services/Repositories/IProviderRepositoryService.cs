/*
 * Contract for payment provider access by Guid: metadata for all or one provider synchronously,
 * asynchronous option reads and writes, and the provider instance itself.
 */
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IProviderRepositoryService {
        IEnumerable<PaymentProviderMetadataModel> MetaDataGet();
        PaymentProviderMetadataModel MetaDataGet(Guid guid);
        Task<StoreOptionsReadPack> OptionsReadAsync(Guid guid, CancellationToken cancellationToken = default);
        /// <summary>
        /// Option values pass as a string-to-string dictionary.
        /// </summary>
        Task OptionsWriteAsync(Guid guid, Dictionary<string, string> values, CancellationToken cancellationToken = default);

        IProvider Get(Guid guid);
    }
}
