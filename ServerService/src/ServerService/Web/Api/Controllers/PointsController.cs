/*
 * Exposes loyalty point transactions over HTTP through a filtered, paged query read straight from
 * the database, and POST actions that set a balance to zero or to a given amount, either for one
 * user or with a null user id passed to the service. The query opens its own data context for each
 * request and projects entities into PointTransactionInfo. Balance changes go through
 * Service.PointsBalanceSet, and the set actions project its returned transactions the same way.
 */
namespace ServerService.Web.Api.Controllers
{
    using Gizmo.DAL.Entities;
    using Microsoft.AspNetCore.Mvc;
    using ServerService.Web.Api.Controllers.Models;
    using SharedLib;
    using System;
    using System.Collections.Generic;
    using Microsoft.EntityFrameworkCore;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Threading.Tasks;

    [ApiVersion("1.0")]
    public class PointsController : Gizmo.Server.Web.Api.Controllers.SecuredControllerWithServiceBase
    {

        #region Ctors

        public PointsController(Service service)
            : base(service)
        {
        }

        #endregion

        #region C# Api Functions

        [HttpGet]
        public async Task<ActionResult<IEnumerable<PointTransactionInfo>>> GetAsync(
            int? userId, 
            LoyalityPointsTransactionType? type,
            DateTime? start,
            DateTime? end,
            int? max = null, 
            int? skip = null)
        {
            using (var sdc = this.Service.GetDbNonProxyContext())
            {

                Expression<Func<Gizmo.DAL.Entities.PointTransaction, int>> orderByExpr = transaction => transaction.Id;
                // Ordering by Id first gives Skip and Take a fixed order to page over. The filters
                // below are chained before Skip and Take, so filtering happens before paging.
                var exp = sdc.PointsTransaction.OrderBy(orderByExpr).AsQueryable();

                
                if (userId != null)
                {
                    // The found entity is not used; this call only checks the user before the
                    // filter is added.
                    await sdc.DemandFindAsync<Gizmo.DAL.Entities.UserMember>(userId.Value);
                    exp = exp.Where(tr => tr.UserId == userId);
                }

                if (type != null)
                {
                    exp = exp.Where(tr => tr.Type == type);
                }

                if (start!=null)
                {
                    // Both time bounds are inclusive, so when start equals end, only transactions
                    // created at exactly that instant match.
                    exp = exp.Where(tr => tr.CreatedTime >= start);
                }

                if (end != null)
                {
                    exp = exp.Where(tr => tr.CreatedTime <= end);
                }

                if (skip != null)
                {
                    // Skip runs before Take: with skip 20 and max 10, the 21st to 30th filtered
                    // transactions by Id are returned.
                    exp = exp.Skip(skip.Value);
                }

                if (max != null)
                {
                    exp = exp.Take(max.Value);
                }

                // The projection is part of the database query, and TransactionId is taken from
                // the entity's Id.
                var data = await exp.Select(tr => new PointTransactionInfo
                {
                    Balance = tr.Balance,
                    UserId = tr.UserId,
                    CreatedById = tr.CreatedById,
                    CreatedTime = tr.CreatedTime,
                    Amount = tr.Amount,
                    TransactionId = tr.Id,
                    Type = tr.Type
                }
                    ).ToListAsync();
                return data;

            }

        }

        [Route("[action]")]
        [HttpPost]
        public void Reset()
        {
            // Unlike Set, this discards the transactions the service returns.
            Service.PointsBalanceSet(null, 0);
        }
        [Route("{userId:int}/reset")]
        [HttpPost]
        public void UserReset(int userId)
        {
            Service.PointsBalanceSet(userId, 0);
        }

        /// <summary>
        /// Set loyalty balance
        /// </summary>
        /// <param name="amount">The balance amount</param>
        [Route("{amount:int}")]
        [HttpPost]
        public IEnumerable<PointTransactionInfo> Set(int amount)
        {
            // The service call runs at once, but the Select is deferred and is evaluated when the
            // response is serialized.
            return Service.PointsBalanceSet(null, amount).Select(tr => new PointTransactionInfo
            {
                Balance = tr.Balance,
                UserId = tr.UserId,
                CreatedById = tr.CreatedById,
                CreatedTime = tr.CreatedTime,
                Amount = tr.Amount,
                TransactionId = tr.Id,
                Type = tr.Type
            });
        }
        /// <summary>
        /// Both segments must be integers, so "{userId}/reset" is routed to UserReset instead of
        /// here.
        /// </summary>
        [Route("{userId:int}/{amount:int}")]
        [HttpPost]
        public IEnumerable<PointTransactionInfo> UserSet(int userId, int amount)
        {
            return Service.PointsBalanceSet(userId, amount).Select(tr => new PointTransactionInfo
            {
                Balance = tr.Balance,
                UserId = tr.UserId,
                CreatedById = tr.CreatedById,
                CreatedTime = tr.CreatedTime,
                Amount = tr.Amount,
                TransactionId = tr.Id,
                Type = tr.Type
            });
        }

        #endregion
    }
}
