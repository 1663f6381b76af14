/*
 * Reads user data for queries: an unpaid invoice total for one user, a filtered and paged user
 * list, and username suggestions. Each public method opens its own non-proxy context and disposes
 * it on return. Filters are added to an IQueryable, so they run in the database query. The paged
 * list maps entities to models after paging and keeps the paging cursors.
 */
using SharedLib;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using ServerService.Reporting;

namespace ServerService
{
    public partial class Service
    {
        /// <summary>
        /// Sums Outstanding over the user's invoices that are not voided, not paid and hold no
        /// session line; DefaultIfEmpty makes an empty set give 0.
        /// </summary>
        private static async Task<decimal> GetUserOutstandingAsync(int userId, DefaultDbContext cx, CancellationToken ct)
        {
            return await cx.Invoices.AsNoTracking()
                .Where(a => !a.InvoiceLines.Any(b => b is InvoiceLineSession)
                    && a.UserId == userId
                    && !a.IsVoided
                    && a.Status != InvoiceStatus.Paid)
                .Select(a => a.Outstanding)
                .DefaultIfEmpty()
                .SumAsync(ct);
        }

        /// <summary>
        /// Each filter field left null or empty adds no condition, so an empty filter pages through
        /// every user.
        /// </summary>
        public async Task<PagedList<UserModel>> GetUsersAsync(UsersFilter filter)
        {
            using (var cx = GetDbNonProxyContext())
            {
                IQueryable<UserMember> query = cx.UsersMember.AsQueryable();

                if (filter.UserGroupId.HasValue)
                    query = query.Where(a => a.UserGroupId == filter.UserGroupId);

                if (!string.IsNullOrEmpty(filter.Username))
                    query = query.Where(a => a.Username.Contains(filter.Username));

                // Lowercasing both sides makes the card UID match regardless of case.
                if (!string.IsNullOrWhiteSpace(filter.SmartCardUID))
                    query = query.Where(a => a.SmartCardUID.ToLower() == filter.SmartCardUID.ToLower());

                // The type test means IsGuest true keeps only UserGuest rows, while false keeps
                // all other users.
                if (filter.IsGuest.HasValue)
                    query = query.Where(a => a is UserGuest == filter.IsGuest.Value);

                if (filter.IsDisabled.HasValue)
                    query = query.Where(a => a.IsDisabled == filter.IsDisabled.Value);

                if (filter.IsDeleted.HasValue)
                    query = query.Where(a => a.IsDeleted == filter.IsDeleted.Value);

                // Mapping to models happens after paging, on the returned page data only.
                var pagedUsers = await Pagination.PaginateAsync<UserMember, UserModel>(query, filter, default(CancellationToken));

                var users = new List<UserModel>();
                foreach (var user in pagedUsers.Data)
                {
                    users.Add(UserEntityToDTO(user));
                }

                // Cursors are copied from the entity page so callers can request neighbouring
                // pages.
                return new PagedList<UserModel>(users)
                {
                    PrevCursor = pagedUsers.PrevCursor,
                    NextCursor = pagedUsers.NextCursor
                };
            }
        }

        public async Task<List<AutocompleteListItemDTO>> GetUsernameAutocompleteAsync(string username)
        {
            List<AutocompleteListItemDTO> result = null;

            using (var cx = GetDbNonProxyContext())
            {
                // A prefix match that leaves out deleted and guest users, sorted by username; the
                // value carries the Id as text.
                result = await cx.UsersMember
                    .Where(a => a.Username.StartsWith(username) && !a.IsDeleted && !(a is UserGuest))
                    .OrderBy(a => a.Username)
                    .Select(a => new AutocompleteListItemDTO
                    {
                        value = a.Id.ToString(),
                        label = a.Username
                    })
                    .ToListAsync();
            }

            return result;
        }
    }
}
