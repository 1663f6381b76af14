/*
 * Part of the Service class that manages the links between products and host groups (host groups
 * disallowed for a time product, and host groups a product is hidden for), works out available
 * stock for products, and reads cash register transactions. Each public method opens its own
 * non-proxy database context through GetDbNonProxyContext and disposes it before returning, so no
 * state is shared between calls apart from the database itself. Write methods check that the
 * record and the entities it points to exist, and that the link would not be a duplicate, before
 * they save. Failed checks raise EntityNotFoundException or EntityAlreadyReferencedException.
 * Entities are mapped to API models by hand, and the stock helper works only on an in-memory list
 * of ProductStockInfo passed in by its caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System.Threading.Tasks;
using Gizmo.Server.Services;
using Gizmo.Server.Exceptions;
using Microsoft.AspNetCore.SignalR;
using Serilog.Sinks.SystemConsole.Themes;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Localization;
using Microsoft.AspNetCore.Localization;
using Microsoft.AspNetCore.WebSockets;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using System.Net.WebSockets;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Http.Connections;
using System.Text.Json;
using Serilog;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.AspNetCore.Http;
using System.Collections.Concurrent;
using System.Security.Claims;
using System.Net.Http;
using System.Net.Http.Json;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Embedded;
using Microsoft.Extensions.Configuration;
using ServerService.Services;
using Microsoft.Extensions.Logging;
using MessagePack;
using Gizmo.Web.Api.Models.Abstractions;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.OpenApi.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using System.Security.Cryptography;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.IdentityModel.Tokens;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Authorization.Policy;
using System.ComponentModel.Composition;
using Microsoft.AspNetCore.Mvc.Versioning;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.Cors;
using Microsoft.CodeAnalysis;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Razor;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Razor.Language;
using Microsoft.AspNetCore.Components;
using System.IO.Compression;
using Microsoft.AspNetCore.Razor.TagHelpers;
using Microsoft.Net.Http.Headers;
using System.Threading.Channels;
using Microsoft.AspNetCore.Mvc.Razor.RuntimeCompilation;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.Extensions.Primitives;
using Gizmo.DAL.Entities;
using Microsoft.CodeAnalysis.CSharp;
using System.Runtime.Loader;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Html;
using TargetType = Gizmo.Web.Api.Models.ProductHiddenHostGroupModel;
using TargetId = System.Int32;
using System.Security.Principal;
using Gizmo.Web.Api;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.EntityFrameworkCore;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.Server.Models;
using Gizmo.Server.Services.Repositories;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {


        /// <summary>
        /// Updates an existing disallowed host group record for a time product. It can move the
        /// record to another time product or host group and sets its IsDisallowed flag. Validation
        /// queries run only when the product or host group actually changes, so a call that only
        /// flips IsDisallowed costs a single lookup.
        /// </summary>
        public async Task<UpdateResult> UpdateTimeProductDisallowedHostGroupAsync(ProductTimeDisallowedHostGroupModelUpdate timeProductDisallowedHostGroup)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var productTimeDisallowedHostGroup = await cx.ProductTimeHostDisallowed.Where(a => a.Id == timeProductDisallowedHostGroup.Id).FirstOrDefaultAsync();

                if (productTimeDisallowedHostGroup == null)
                {
                    throw new EntityNotFoundException(timeProductDisallowedHostGroup.Id, typeof(ProductTimeDisallowedHostGroupModel));
                }

                // Entered when the target product, the host group or both differ from what is
                // stored. The product is loaded here because either change needs the duplicate
                // check below.
                if (productTimeDisallowedHostGroup.ProductTimeId != timeProductDisallowedHostGroup.TimeProductId || productTimeDisallowedHostGroup.HostGroupId != timeProductDisallowedHostGroup.HostGroupId)
                {
                    var timeProduct = await cx.Products.Where(a => a.Id == timeProductDisallowedHostGroup.TimeProductId).FirstOrDefaultAsync();

                    // The product's existence and its ProductTime type are checked only when the
                    // record moves to a different product. A record that keeps its product is
                    // assumed to already point at a valid time product.
                    if (productTimeDisallowedHostGroup.ProductTimeId != timeProductDisallowedHostGroup.TimeProductId)
                    {
                        if (timeProduct == null)
                        {
                            throw new EntityNotFoundException(timeProductDisallowedHostGroup.TimeProductId, typeof(ProductModel));
                        }

                        if (!(timeProduct is ProductTime))
                        {
                            throw new ProductException(ProductExceptionErrorCode.ProductExceptionNotTime);
                        }
                    }

                    var productTime = timeProduct as ProductTime;

                    // The duplicate check runs in the database and excludes this record's own Id.
                    // Without that exclusion, resubmitting the current product and host group pair
                    // would report the record as a duplicate of itself.
                    var alreadyReferenced = await cx.ProductTimeHostDisallowed.Where(a => a.ProductTimeId == timeProductDisallowedHostGroup.TimeProductId && a.HostGroupId == timeProductDisallowedHostGroup.HostGroupId && a.Id != timeProductDisallowedHostGroup.Id).AnyAsync();

                    if (alreadyReferenced)
                    {
                        throw new EntityAlreadyReferencedException<UserGroupModel, ProductTime>(timeProductDisallowedHostGroup.HostGroupId, timeProductDisallowedHostGroup.TimeProductId);
                    }

                    // The host group is checked for existence only when it changes. An unchanged
                    // host group id passes without a query.
                    if (productTimeDisallowedHostGroup.HostGroupId != timeProductDisallowedHostGroup.HostGroupId)
                    {
                        var hostGroupExists = await cx.HostGroups.Where(a => a.Id == timeProductDisallowedHostGroup.HostGroupId).AnyAsync();

                        if (!hostGroupExists)
                        {
                            throw new EntityNotFoundException(timeProductDisallowedHostGroup.HostGroupId, typeof(HostGroupModel));
                        }
                    }
                }

                // All three fields are copied whether or not they changed. The tracked entity is
                // then saved by SaveChangesAsync on the same context.
                productTimeDisallowedHostGroup.ProductTimeId = timeProductDisallowedHostGroup.TimeProductId;
                productTimeDisallowedHostGroup.HostGroupId = timeProductDisallowedHostGroup.HostGroupId;
                productTimeDisallowedHostGroup.IsDisallowed = timeProductDisallowedHostGroup.IsDisallowed;

                await cx.SaveChangesAsync();

                return new UpdateResult();
            }
        }

        /// <summary>
        /// Deletes a disallowed host group record, matching both the time product id and the record
        /// id. A record id that exists but belongs to another product is treated as not found.
        /// </summary>
        public async Task<DeleteResult> DeleteTimeProductDisallowedHostGroupAsync(int id, int timeProductDisallowedHostGroupId)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var productTimeHostGroupDisallowedEntity = await cx.ProductTimeHostDisallowed.Where(a => a.ProductTimeId == id && a.Id == timeProductDisallowedHostGroupId).FirstOrDefaultAsync();

                if (productTimeHostGroupDisallowedEntity == null)
                {
                    throw new EntityNotFoundException(timeProductDisallowedHostGroupId, typeof(ProductTimeDisallowedHostGroupModel));
                }

                cx.ProductTimeHostDisallowed.Remove(productTimeHostGroupDisallowedEntity);

                await cx.SaveChangesAsync();

                return new DeleteResult();
            }
        }

        /// <summary>
        /// Returns the hidden host group records of one product, loaded eagerly with Include. It
        /// throws if the product does not exist and returns an empty sequence if the product has
        /// none.
        /// </summary>
        public async Task<IEnumerable<ProductHiddenHostGroupModel>> GetHiddenHostGroupsAsync(int id)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                var product = await cx.Products.Include(a => a.HiddenHostGroups).Where(a => a.Id == id).FirstOrDefaultAsync();

                if (product == null)
                {
                    throw new EntityNotFoundException(id, typeof(ProductModel));
                }

                // The Select projects over the collection already loaded in memory, so enumerating
                // the result later does not query the database.
                var hiddenHostGroups = product.HiddenHostGroups.Select(a => new ProductHiddenHostGroupModel()
                {
                    Id = a.Id,
                    ProductId = a.ProductId,
                    HostGroupId = a.HostGroupId,
                    IsHidden = a.IsHidden,
                }
                );

                return hiddenHostGroups;
            }
        }

        /// <summary>
        /// Creates a record that hides a product for a host group, and returns the new record's Id.
        /// </summary>
        public async Task<CreateResult> CreateHiddenHostGroupAsync(int id, ProductHiddenHostGroupModelCreate productHiddenHostGroup)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                var product = await cx.Products.Include(a => a.HiddenHostGroups).Where(a => a.Id == id).FirstOrDefaultAsync();

                if (product == null)
                {
                    throw new EntityNotFoundException(id, typeof(ProductModel));
                }

                // Duplicates are found in the eagerly loaded HiddenHostGroups collection rather
                // than by a separate query. A product can therefore hold each host group at most
                // once through this path.
                var alreadyReferenced = product.HiddenHostGroups.Where(a => a.HostGroupId == productHiddenHostGroup.HostGroupId).Count() > 0;

                if (alreadyReferenced)
                {
                    throw new EntityAlreadyReferencedException<HostGroupModel, ProductModel>(productHiddenHostGroup.HostGroupId, id);
                }

                // The host group must exist before the link is created. An unknown HostGroupId
                // throws EntityNotFoundException for HostGroupModel.
                var productExists = await cx.HostGroups.Where(a => a.Id == productHiddenHostGroup.HostGroupId).AnyAsync();

                if (!productExists)
                {
                    throw new EntityNotFoundException(productHiddenHostGroup.HostGroupId, typeof(HostGroupModel));
                }

                var hiddenHostGroupEntity = new ProductHostHidden();

                hiddenHostGroupEntity.ProductId = id;
                hiddenHostGroupEntity.HostGroupId = productHiddenHostGroup.HostGroupId;
                hiddenHostGroupEntity.IsHidden = productHiddenHostGroup.IsHidden;

                // Adding the new entity to the product's tracked collection lets SaveChangesAsync
                // insert it as part of that product.
                product.HiddenHostGroups.Add(hiddenHostGroupEntity);

                await cx.SaveChangesAsync();

                // Id is read after SaveChangesAsync, so it carries the key filled in by the save.
                return new CreateResult() { Id = hiddenHostGroupEntity.Id };
            }
        }

        /// <summary>
        /// Updates a hidden host group record. It follows the same steps as
        /// UpdateTimeProductDisallowedHostGroupAsync, but the product is loaded with its
        /// HiddenHostGroups so the duplicate check can run in memory.
        /// </summary>
        public async Task<UpdateResult> UpdateHiddenHostGroupAsync(ProductHiddenHostGroupModelUpdate productHiddenHostGroup)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var productHostGroupHiddenEntity = await cx.ProductHostGroupHidden.Where(a => a.Id == productHiddenHostGroup.Id).FirstOrDefaultAsync();

                if (productHostGroupHiddenEntity == null)
                {
                    throw new EntityNotFoundException(productHiddenHostGroup.Id, typeof(ProductHiddenHostGroupModel));
                }

                if (productHostGroupHiddenEntity.ProductId != productHiddenHostGroup.ProductId || productHostGroupHiddenEntity.HostGroupId != productHiddenHostGroup.HostGroupId)
                {
                    var product = await cx.Products.Include(a => a.HiddenHostGroups).Where(a => a.Id == productHiddenHostGroup.ProductId).FirstOrDefaultAsync();

                    if (productHostGroupHiddenEntity.ProductId != productHiddenHostGroup.ProductId)
                    {
                        if (product == null)
                        {
                            throw new EntityNotFoundException(productHiddenHostGroup.ProductId, typeof(ProductModel));
                        }

                        if (!(product is Product))
                        {
                            throw new ProductException(ProductExceptionErrorCode.ProductExceptionNotTime);
                        }
                    }

                    // The duplicate check ignores the record being updated. It reads the product's
                    // HiddenHostGroups, which are loaded eagerly on this non-proxy context.
                    var alreadyReferenced = product.HiddenHostGroups.Where(a => a.HostGroupId == productHiddenHostGroup.HostGroupId && a.Id!= productHiddenHostGroup.Id).Count() > 0;

                    if (alreadyReferenced)
                    {
                        throw new EntityAlreadyReferencedException<UserGroupModel, ProductModel>(productHiddenHostGroup.HostGroupId, productHiddenHostGroup.ProductId);
                    }

                    if (productHostGroupHiddenEntity.HostGroupId != productHiddenHostGroup.HostGroupId)
                    {
                        var hostGroupExists = await cx.HostGroups.Where(a => a.Id == productHiddenHostGroup.HostGroupId).AnyAsync();

                        if (!hostGroupExists)
                        {
                            throw new EntityNotFoundException(productHiddenHostGroup.HostGroupId, typeof(HostGroupModel));
                        }
                    }
                }

                
                // Product, host group and IsHidden are copied unconditionally once validation has
                // passed.
                productHostGroupHiddenEntity.ProductId = productHiddenHostGroup.ProductId;
                productHostGroupHiddenEntity.HostGroupId = productHiddenHostGroup.HostGroupId;
                productHostGroupHiddenEntity.IsHidden = productHiddenHostGroup.IsHidden;

                await cx.SaveChangesAsync();

                return new UpdateResult();
            }
        }

        /// <summary>
        /// Deletes a hidden host group record only when it belongs to the given product id. A
        /// mismatched pair throws EntityNotFoundException.
        /// </summary>
        public async Task<DeleteResult> DeleteHiddenHostGroupAsync(int id, int productHiddenHostGroupId)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var productHostGroupHiddenEntity = await cx.ProductHostGroupHidden.Where(a => a.ProductId == id && a.Id == productHiddenHostGroupId).FirstOrDefaultAsync();

                if (productHostGroupHiddenEntity == null)
                {
                    throw new EntityNotFoundException(productHiddenHostGroupId, typeof(ProductHiddenHostGroupModel));
                }

                cx.ProductHostGroupHidden.Remove(productHostGroupHiddenEntity);

                await cx.SaveChangesAsync();

                return new DeleteResult();
            }
        }

        /// <summary>
        /// Returns the stock that can be sold for a product, or null when stock is not tracked or
        /// cannot be worked out. It resolves references to other products by looking them up in the
        /// products list and calling itself.
        /// </summary>
        private decimal? GetProductCalculatedStock(ProductStockInfo product, IEnumerable<ProductStockInfo> products)
        {
            // Products with stock tracking turned off always return null, and that null propagates
            // up to any product that depends on them.
            if (!product.EnableStock )
                return null;

            // A product that draws its stock from another product gets whole units of that
            // product's stock. For example, a target stock of 10 with StockProductAmount 3 gives
            // (int)(10 / 3) = 3.
            if (product.TargetDifferentProduct)
            {
                var targetProduct = products.Where(a => a.Id == product.StockProductId).FirstOrDefault();

                // A target that is missing from the supplied list makes the stock unknown (null)
                // rather than zero.
                if (targetProduct == null)
                    return null;

                var productCalculatedStock = GetProductCalculatedStock(targetProduct, products);

                if (productCalculatedStock == null)
                    return null;

                // A zero or negative target stock, or a StockProductAmount that is not positive,
                // yields 0. This also prevents division by zero.
                return productCalculatedStock > 0 && product.StockProductAmount > 0
                    ? (int)(productCalculatedStock / product.StockProductAmount)
                    : 0;
            }

            // A bundle either keeps its own OnHand count or is limited by its scarcest component.
            if (product.IsBundle)
            {
                if (product.BundleSelfStock)
                    return product.OnHand;

                // Holds one whole-unit figure per component. For example, components with stock 10
                // at quantity 2 and stock 7 at quantity 1 give 5 and 7, so the bundle stock is 5.
                var bundledStocks = new List<decimal>();

                if (product.BundledProducts != null)
                {
                    foreach (var bundledProduct in product.BundledProducts)
                    {
                        var targetProduct = products.Where(a => a.Id == bundledProduct.ProductId).FirstOrDefault();

                        // Components that are missing from the list, or whose stock is null, are
                        // skipped rather than forcing the bundle to zero.
                        if (targetProduct == null)
                            continue;

                        var productCalculatedStock = GetProductCalculatedStock(targetProduct, products);

                        if (productCalculatedStock == null)
                            continue;

                        var stock = productCalculatedStock > 0 && bundledProduct.Quantity > 0
                            ? (int)(productCalculatedStock / bundledProduct.Quantity)
                            : 0;

                        bundledStocks.Add(stock);
                    }
                }

                // A bundle with no usable components, including one whose BundledProducts is null,
                // returns null.
                if (bundledStocks.Count > 0)
                    return bundledStocks.Min();

                return null;
            }

            // A plain product with stock enabled reports its OnHand value directly.
            return product.OnHand;
        }

        #region RegisterTransactions
        /// <summary>
        /// Maps a register transaction entity to its API model. CreatedTime becomes Date and
        /// CreatedById becomes OperatorId. Shift and register ids are copied as stored.
        /// </summary>
        private static RegisterTransactionModel RegisterTransactionEntityToDTO(RegisterTransaction registerTransaction)
        {
            var model = new RegisterTransactionModel() { Id = registerTransaction.Id };

            model.Date = registerTransaction.CreatedTime;
            model.Type = registerTransaction.Type;
            model.Amount = registerTransaction.Amount;
            model.Note = registerTransaction.Note;
            model.OperatorId = registerTransaction.CreatedById;
            model.ShiftId = registerTransaction.ShiftId;
            model.RegisterId = registerTransaction.RegisterId;

            return model;
        }

        /// <summary>
        /// Builds an entity from a register transaction model, copying only Type, Amount and Note.
        /// Date, operator, shift and register are not set here.
        /// </summary>
        private static RegisterTransaction RegisterTransactionDTOToEntity(IRegisterTransactionModel registerTransaction)
        {
            var registerTransactionEntity = new RegisterTransaction();

            // Only models that carry an identifier, such as update models, set the entity Id.
            // Other models leave it at the default of 0.
            if (registerTransaction is IModelIntIdentifier)
            {
                registerTransactionEntity.Id = ((IModelIntIdentifier)registerTransaction).Id;
            }

            registerTransactionEntity.Type = registerTransaction.Type;
            registerTransactionEntity.Amount = registerTransaction.Amount;
            registerTransactionEntity.Note = registerTransaction.Note;

            return registerTransactionEntity;
        }

        /// <summary>
        /// Returns one page of register transactions, optionally limited by creation time, as API
        /// models.
        /// </summary>
        public async Task<PagedList<RegisterTransactionModel>> GetRegisterTransactionsAsync(RegisterTransactionsFilter filter)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var eRegisterTransactions = cx.RegisterTransactions.AsQueryable();

                #region Filters

                // Both date bounds are inclusive and independent, so supplying only DateFrom gives
                // an open-ended range up to the present.
                if (filter.DateFrom.HasValue)
                {
                    eRegisterTransactions = eRegisterTransactions.Where(a => a.CreatedTime >= filter.DateFrom.Value);
                }

                if (filter.DateTo.HasValue)
                {
                    eRegisterTransactions = eRegisterTransactions.Where(a => a.CreatedTime <= filter.DateTo.Value);
                }

                #endregion

                // PaginateAsync applies the cursor and page settings from the filter to the
                // already filtered query. Its results are entities, which are mapped to models
                // below.
                PagedList<RegisterTransaction> eList = await eRegisterTransactions.PaginateAsync<RegisterTransaction, RegisterTransactionModel>(filter);

                var vList = new List<RegisterTransactionModel>();

                foreach (var eRegisterTransaction in eList.Data)
                {
                    vList.Add(RegisterTransactionEntityToDTO(eRegisterTransaction));
                }

                // The cursors are copied onto the mapped list so a caller can request the previous
                // or next page with them.
                var vPagedList = new PagedList<RegisterTransactionModel>(vList);
                vPagedList.PrevCursor = eList.PrevCursor;
                vPagedList.NextCursor = eList.NextCursor;

                return vPagedList;
            }
        }

        /// <summary>
        /// Loads a single register transaction by Id and throws EntityNotFoundException for
        /// RegisterTransactionModel when no row matches.
        /// </summary>
        public async Task<RegisterTransactionModel> GetRegisterTransactionByIdAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var eRegisterTransaction = await cx.RegisterTransactions
                    .Where(a => a.Id == id)
                    .FirstOrDefaultAsync();

                if (eRegisterTransaction == null)
                {
                    throw new EntityNotFoundException(id, typeof(RegisterTransactionModel));
                }

                return RegisterTransactionEntityToDTO(eRegisterTransaction);
            }
        }
        #endregion
    }
}
