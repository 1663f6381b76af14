/*
 * Builds a user's ordering data (product groups, payment methods and products) by resolving the
 * user's group, checking the optional host group and then delegating to OrderingDataGet, which
 * queries through its own non-proxy context.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services.Repositories;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace ServerService;

partial class Service : IProductsRepository
{
    /// <summary>
    /// Gets the ordering data for the specified user.
    /// </summary>
    /// <param name="userId">The user ID.</param>
    /// <param name="hostGroupId">The optional host group ID to filter by.</param>
    /// <returns>The ordering data for the specified user, optionally filtered by host group.</returns>
    public ClientOrderingData OrderingDataGetByUserId(int userId, int? hostGroupId)
    {
        using var db = GetDbNonProxyContext();
        // Casting to int? makes FirstOrDefault return null when no user matches, instead of 0,
        // which could be mistaken for a real group id.
        var userGroupId = db.UsersMember.Where(user => user.Id == userId).Select(user => (int?)user.UserGroupId).FirstOrDefault();
        if (!userGroupId.HasValue)
            ThrowEntityNotfound<UserMember>(userId);

        // A null host group skips this check and is passed on unchanged.
        if (hostGroupId.HasValue && !db.HostGroups.Where(a => a.Id == hostGroupId).Any())
            ThrowEntityNotfound<HostGroup>(hostGroupId.Value);

        return OrderingDataGet(userGroupId.Value, hostGroupId);
    }

    public ClientOrderingData OrderingDataGet(int userGroupId, int? hostGroupId)
    {
        using var db = GetDbNonProxyContext();
        // Payment methods are included only when enabled and either client methods or backed by a
        // provider, sorted by DisplayOrder; IsOnline is true exactly when a provider exists.
        return new ClientOrderingData()
        {
            ProductGroups = db.ProductGroups.Select(productGroup => new ClientOrderingProductGroup
            {
                Name = productGroup.Name,
                ProductGroupId = productGroup.Id,
            }).ToList(),
            PaymentMethods = db.PaymentMethods
                .Where(method => method.IsEnabled && (method.IsClient || method.PaymentProvider != null))
                .OrderBy(method => method.DisplayOrder)
                .Select(method => new ClientOrderingPaymentMethod()
                {
                    Description = method.Description,
                    PaymentMethodId = method.Id,
                    Name = method.Name,
                    DisplayOrder = method.DisplayOrder,
                    IsClient = method.IsClient,
                    IsOnline = method.PaymentProvider != null
                }).ToList(),
            Products = UserProductGet(userGroupId, hostGroupId, db),
        };
    }
}
