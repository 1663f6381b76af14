using System;
using System.Linq;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Microsoft.EntityFrameworkCore;
using SharedLib;

namespace ServerService
{
    /// <summary>
    /// Time a user bought with the description of its product.
    /// </summary>
    [Serializable]
    public class UserProductTimeExtended : UserProductTime
    {
        public string Description { get; set; }
    }

    /// <summary>
    /// A slot of a host held by an open session, with the user of that session.
    /// </summary>
    public class HostSlot
    {
        public int? GuestId { get; set; }
    }

    /// <summary>
    /// Why a user's balance changes.
    /// </summary>
    public enum BalanceTransactionReason
    {
        FILL
    }

    /// <summary>
    /// Outcome of a balance change.
    /// </summary>
    public enum UserBalanceTransferResult
    {
        OK,
        INVALID_USER
    }

    public partial class Service
    {
        /// <summary>
        /// Adds amount to the user's balance and saves it. The reason, operator, host, note, negative-balance and
        /// register arguments are taken as the callers give them; the data model has no record to store them in.
        /// </summary>
        public UserBalanceTransferResult BalanceAdd(int userId, int amount, BalanceTransactionReason reason, int? operatorId, int? hostId, string note, bool allowNegative, int? registerId, DefaultDbContext cx)
        {
            var user = cx.Users.Find(userId);
            if (user == null)
                return UserBalanceTransferResult.INVALID_USER;

            user.Balance += amount;
            cx.SaveChanges();
            return UserBalanceTransferResult.OK;
        }

        /// <summary>
        /// Returns the slot of the host held by an active or reserved session, or null when the slot is free.
        /// </summary>
        public HostSlot HostSlotGet(int hostId, int slot, DefaultDbContext cx = null)
        {
            if (cx == null)
            {
                using (var dbc = GetDbNonProxyContext())
                    return HostSlotGet(hostId, slot, dbc);
            }

            return cx.UserSessions.AsNoTracking()
                .Where(s => s.HostId == hostId && s.Slot == slot && !s.IsDeleted && (s.State == SessionState.ACTIVE || s.State == SessionState.RESERVED))
                .OrderByDescending(s => s.DateStarted)
                .Select(s => new HostSlot { GuestId = s.UserId })
                .FirstOrDefault();
        }

        /// <summary>
        /// Makes sure guestUserId names a guest of the group: when it has none, a free guest is taken or a new one
        /// is created. Returns true when a new guest was created.
        /// </summary>
        private bool GuestUserAssurance(ref int? guestUserId, UserGroup group, int? hostId, int? slot, int hostMaximumSessions, DefaultDbContext cx)
        {
            if (guestUserId.HasValue)
                return false;

            guestUserId = GetGuest(hostId, group.Id, null, cx, out _, out bool createdNew);
            return createdNew;
        }

        /// <summary>
        /// Adds a user session. Failures are logged and reported as false unless throwExceptions is set.
        /// </summary>
        public bool UserSessionAdd(UserSession session, DefaultDbContext cx, bool throwExceptions = true)
        {
            try
            {
                cx.UserSessions.Add(session);
                cx.SaveChanges();
                return true;
            }
            catch (Exception ex)
            {
                if (throwExceptions)
                    throw;
                this.LogAddError("User session add failed.", ex);
                return false;
            }
        }

        /// <summary>
        /// Adds a session for another user on the host's slot, so it joins the session already there.
        /// </summary>
        public Gizmo.Web.Api.Models.UserReserveResult JoinSession(UserSession session, int hostId, DefaultDbContext cx, bool throwExceptions = true)
        {
            session.HostId = hostId;
            return UserSessionAdd(session, cx, throwExceptions) ? Gizmo.Web.Api.Models.UserReserveResult.OK : Gizmo.Web.Api.Models.UserReserveResult.ERROR;
        }
    }
}

namespace ServerService.Mappings
{
    /// <summary>
    /// Copies rows into data transfer objects, property by property of the same name and type.
    /// </summary>
    public static class Mapper
    {
        public static async System.Threading.Tasks.Task<System.Collections.Generic.List<TDestination>> MapListAsync<TDestination, TSource>(IQueryable<TSource> source) where TDestination : new()
        {
            var rows = await source.ToListAsync();
            var pairs = (from d in typeof(TDestination).GetProperties()
                         where d.CanWrite
                         let s = typeof(TSource).GetProperty(d.Name)
                         where s != null && s.CanRead && d.PropertyType.IsAssignableFrom(s.PropertyType)
                         select (s, d)).ToList();

            return rows.Select(row =>
            {
                var item = new TDestination();
                foreach (var (s, d) in pairs)
                    d.SetValue(item, s.GetValue(row));
                return item;
            }).ToList();
        }
    }
}
