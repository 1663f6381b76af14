/*
 * Decides whether a user can book a product by locating an active-by-default price interval under
 * the product's package time limits, then checking whether the user already has a product entry
 * tied to that interval. Every outcome returns CanBook, and the two outcomes that find an interval
 * also carry the product price, using zero when it is null.
 */
using Gizmo.Web.Api.Models;
using Microsoft.EntityFrameworkCore;

namespace Gizmo.Server.Services.Repositories;

#region Using Directives

using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

#endregion

/// <inheritdoc cref="IUserOrdersService" />
[Microsoft.Extensions.DependencyInjection.Register(typeof(IUserOrdersService))]
public sealed partial class UserOrdersService : IUserOrdersService
{
    /// <inheritdoc />
    public async Task<UserProductAvailabilityCheckResult> CheckCanBook(int userId, int productId, int quantity, CancellationToken ct)
    {
        // Walks time limits to time intervals to price intervals; with no OrderBy,
        // FirstOrDefaultAsync takes whichever matching row the database returns first.
        var qt = await context.ProductPackageTimeLimits.Where(p => p.ProductId == productId)
                              .SelectMany(p => p.ProductPackageTimeIntervals)
                              .SelectMany(p => p.ProductPackagePriceIntervals)
                              .Where(p => p.ActiveByDefault)
                              .Select(p => new
                                           {
                                               p.StockQuantity, p.Package.Product.Price, p.StockOptionType,
                                               p.OrderOptionType, p.ProductPackagePriceIntervalId
                                           })
                              .FirstOrDefaultAsync(ct);

        // No active-by-default interval means the product cannot be booked, and ProductPrice keeps
        // its default.
        if (qt == null)
        {
            return new UserProductAvailabilityCheckResult
                   {
                       CanBook = false
                   };
        }

        // The match is on user, product and that interval's id; quantity plays no part.
        if (!await context.UserProductEntries
                          .Where(p => p.ProductId == productId && p.UserId == userId)
                          .Where(p => p.ProductPackagePriceIntervalId == qt.ProductPackagePriceIntervalId)
                          .AnyAsync(ct))
        {
            // A missing entry is reported as not enough money.
            return new UserProductAvailabilityCheckResult
                   {
                       CanBook          = false,
                       IsNotEnoughMoney = true,
                       ProductPrice     = qt.Price ?? 0
                   };
        }

        return new UserProductAvailabilityCheckResult
               {
                   ProductPrice = qt.Price ?? 0,
                   CanBook      = true
               };
    }
}
