/*
 * Updates an existing product price record tied to a user group, inside the partial Service class.
 * The method loads the record from a non-proxy database context and validates the target product
 * and user group only when either reference changes. It then copies every field from the update
 * model and saves. Validation failures surface as exceptions, and the returned UpdateResult
 * carries no data.
 */
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.Net.Http.Headers;
using System.Net.WebSockets;
using System.Reflection.Metadata;
using System.Security.Claims;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Html;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Razor.Language;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Primitives;
using Serilog;
using Serilog.Events;
using ILogger = Gizmo.Server.Services.Repositories.IDatabaseLogService;

namespace ServerService;

public partial class Service : IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService,
    IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService,
    IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, ILogger,
    Gizmo.Server.Services.Repositories.IDatabaseTransactionsService, IApplicationExecutablesRepository,
    IProductsRepository, IHostedService
{
    public async Task<UpdateResult> UpdateProductUserPriceAsync(ProductUserPriceModelUpdate productUserPrice)
    {
        // The context is disposed when the method returns, so the entity is tracked only within
        // this call and must be saved before then.
        using var db = GetDbNonProxyContext();
        var entity = await db.ProductUserPrices.Where(a => a.Id == productUserPrice.Id).FirstOrDefaultAsync();
        if (entity == null)
            throw new EntityNotFoundException(productUserPrice.Id, typeof(ProductUserPriceModel));

        // Reference checks run only when the product or group differs from the stored values, so
        // an edit that changes only price or options skips straight to the assignments.
        if (entity.ProductId != productUserPrice.ProductId || entity.UserGroupId != productUserPrice.UserGroupId)
        {
            // User group prices are loaded with the product so the duplicate check below can
            // inspect them without another query.
            var product = await db.Products.Include(a => a.UserGroupPrices).Where(a => a.Id == productUserPrice.ProductId)
                .FirstOrDefaultAsync();
            if (entity.ProductId != productUserPrice.ProductId)
            {
                if (product == null)
                    throw new EntityNotFoundException(productUserPrice.ProductId, typeof(ProductModel));

                // A bundle cannot be the target product, so the record may not be moved onto one.
                if (product is ProductBundle)
                    throw new ProductException(ProductExceptionErrorCode.BundleCannotContainBundle);
            }

            // A product may hold at most one price per user group. For example, moving a record
            // for group 3 onto product 7 fails if product 7 already has a price row for group 3.
            if (product.UserGroupPrices.Where(a => a.UserGroupId == productUserPrice.UserGroupId).Count() > 0)
                throw new EntityAlreadyReferencedException<UserGroupModel, ProductModel>(productUserPrice.UserGroupId, productUserPrice.ProductId);

            if (entity.UserGroupId != productUserPrice.UserGroupId)
            {
                if (!await db.UserGroups.Where(a => a.Id == productUserPrice.UserGroupId).AnyAsync())
                    throw new EntityNotFoundException(productUserPrice.UserGroupId, typeof(UserGroupModel));
            }
        }

        entity.ProductId = productUserPrice.ProductId;
        entity.UserGroupId = productUserPrice.UserGroupId;
        entity.Price = productUserPrice.Price;
        entity.PointsPrice = productUserPrice.PointsPrice;
        entity.PurchaseOptions = productUserPrice.PurchaseOptions;
        entity.IsEnabled = productUserPrice.IsEnabled;
        // Persists all of the assignments above in a single save.
        await db.SaveChangesAsync();
        return new UpdateResult();
    }
}
