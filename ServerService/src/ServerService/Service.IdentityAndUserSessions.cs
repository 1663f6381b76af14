/*
 * Stores user passwords, builds identities and profiles from user entities, and answers which
 * user, host group or dispatcher is tied to the current thread or to a dispatcher's session,
 * alongside read-only session queries. Dispatcher-based lookups resolve the dispatcher to a host
 * computer id with HostComputerIdGet, then look up the single active session on that host. Most
 * queries open their own non-proxy context, read with AsNoTracking and dispose it before
 * returning. The Try methods set their out value to default and return false as soon as any step
 * in the chain finds nothing.
 */
namespace ServerService
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using Microsoft.EntityFrameworkCore;
    using System.Linq;
    using System.Linq.Expressions;
    using Gizmo;
    using Gizmo.DAL;
    using Gizmo.DAL.Contexts;
    using Gizmo.DAL.Entities;
    using IntegrationLib;
    using SharedLib;
    using SharedLib.Dispatcher;

    partial class Service
    {
        /// <summary>
        /// Works on the caller's context and ends with SaveChanges, so any other pending changes in
        /// cx are saved in the same call; a missing credential row is created with the user id as
        /// its key.
        /// </summary>
        private void CredentialsSetPassword(int userId, string newPassword, bool isEmptyAllowed, DefaultDbContext cx)
        {
            // Whitespace-only counts as empty, so "  " is rejected like null unless isEmptyAllowed
            // is true.
            if (!isEmptyAllowed && string.IsNullOrWhiteSpace(newPassword))
            {
                throw new ArgumentNullException(nameof(newPassword));
            }

            ThrowIfContextIsNull(cx);

            var creds = cx.Credentials.Find(userId);
            if (creds == null)
            {
                creds = new UserCredential
                {
                    Id = userId
                };

                cx.Entry(creds).State = EntityState.Added;
            }

            // An empty password, reachable only when isEmptyAllowed is true, clears both Password
            // and Salt.
            if (string.IsNullOrWhiteSpace(newPassword))
            {
                creds.Password = null;
                creds.Salt = null;
            }
            else
            {
                // A fresh salt is made on every call, so setting the same password twice stores
                // different hashes.
                byte[] salt = cx.GetNewSalt();
                byte[] hashedPassword = cx.GetHashedPassword(newPassword, salt);

                creds.Salt = salt;
                creds.Password = hashedPassword;
            }

            var entry = cx.Entry(creds);
            // For a row that already existed, both columns are marked modified explicitly so they
            // are written even if the change tracker did not pick up the new values; an Added row
            // is inserted whole, so it needs no marking.
            if (entry.State != EntityState.Added)
            {
                entry.Property(x => x.Password).IsModified = true;
                entry.Property(x => x.Salt).IsModified = true;
            }

            cx.SaveChanges();
        }
        
        /// <summary>
        /// The user must implement IUserNameEmail and be a UserGuest, UserMember or UserOperator;
        /// any other type throws ArgumentException.
        /// </summary>
        public ClaimsUserIdentity CreateIdentity(User user)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            if (user is not IUserNameEmail iUserNameEmail)
            {
                throw new ArgumentException(nameof(iUserNameEmail));
            }

            string username = iUserNameEmail.Username;
            UserRoles role;
            // UserGuest is tested first, so a user matching it gets the Guest role and the fixed
            // name "Guest" even if it would also match a later check.
            if (user is UserGuest)
            {
                username = "Guest";
                role = UserRoles.Guest;
            }
            else if (user is UserMember)
            {
                role = UserRoles.Member;
            }
            else if (user is UserOperator)
            {
                role = UserRoles.Operator;
            }
            else
            {
                throw new ArgumentException(nameof(user));
            }

            return new ClaimsUserIdentity(
                username,
                user.Id,
                role);
        }

        /// <summary>
        /// Copies the member's fields into a new profile, trimming text fields and inverting
        /// IsDisabled into IsEnabled; the profile is passed to UserProfileHook, when one is set,
        /// before it is returned.
        /// </summary>
        internal UserProfileBase CreateUserProfile(UserMember entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            var item = new UserProfileBase()
            {
                Id = entity.Id,
                Email = entity.Email,
                UserName = entity.Username,
                IsEnabled = !entity.IsDisabled,
                FirstName = entity.FirstName?.Trim(),
                LastName = entity.LastName?.Trim(),
                BirthDate = entity.BirthDate ?? DateTime.MinValue,        // UserProfileBase does not allow NULL value
                Registered = entity.CreatedTime,
                Address = entity.Address?.Trim(),
                City = entity.City?.Trim(),
                Country = entity.Country?.Trim(),
                PostCode = entity.PostCode?.Trim(),
                Phone = entity.Phone?.Trim(),
                MobilePhone = entity.MobilePhone?.Trim(),
                Sex = entity.Sex,
                GroupId = entity.UserGroupId,
                Role = entity is UserGuest ? UserRoles.Guest : UserRoles.Member,
            };


            // Create user profile and invoke postprocessing event
            UserProfileHook?.PostUserProfileCreate(item);

            return item;
        }

        /// <summary>
        /// Returns true only when CurrentThreadUserId holds a value.
        /// </summary>
        public bool TryGetCurrentThreadUserId(out int? currentUserId)
        {
            currentUserId = CurrentThreadUserId;

            return currentUserId != null;
        }

        public bool TryGetCurrentThreadUserName(out string username)
        {
            username = default;

            if (!TryGetCurrentThreadUserId(out var currentUserId))
            {
                return false;
            }

            // The Value access cannot fail because the call above returned true.
            return UsernameTryGet(currentUserId.Value, out username);
        }

        public bool TryGetCurrentSessionUserId(IMessageDispatcher dispatcher, out int userId)
        {
            int? value = GetCurrentSessionUserId(dispatcher);
            // With no session, userId is set to 0, so callers must rely on the return value rather
            // than the id.
            userId = value ?? 0;

            return value != null;
        }

        public bool TryGetCurrentSessionHostGroupId(IMessageDispatcher dispatcher, out int? hostGroupId)
        {
            dispatcher.ThrowDispatcherNull();

            int? hostComputerId = HostComputerIdGet(dispatcher);

            // A dispatcher that maps to no host computer yields false.
            if (hostComputerId == null)
            {
                hostGroupId = default;
               
                return false;
            }

            using (var context = GetDbNonProxyContext())
            {
                // Returns true even when the host has no group or no host row matches, in which
                // case hostGroupId is null.
                hostGroupId = context.Hosts.Where(x => x.Id == hostComputerId)
                    .AsNoTracking()
                    .Select(x => x.HostGroupId)
                    .FirstOrDefault();
            }

            return true;
        }

        public bool TryGetCurrentSessionUser(IMessageDispatcher dispatcher, out UserMember user)
        {
            user = default;

            if (!TryGetCurrentSessionUserId(dispatcher, out int userId))
            {
                return false;
            }

            return UserTryGet(userId, out user);
        }

        /// <summary>
        /// Goes from a user to a dispatcher: finds the host the user is logged on to, and only a
        /// HostComputer can yield one.
        /// </summary>
        public bool TryGetCurrentSessionDispatcher(int userId, out IMessageDispatcher dispatcher)
        {
            dispatcher = default;
            
            Host host = GetLoggedOnHostEntry(userId);
            if (host == null)
            {
                return false;
            }

            if (host is not HostComputer computerHost)
            {
                // Only computers can host sessions
                return false;
            }

            dispatcher = HostGetDispatcher(computerHost.Id);

            // False when the computer host has no dispatcher.
            return dispatcher != null;
        }

        public bool TryGetCurrentSessionUserName(IMessageDispatcher dispatcher, out string username)
        {
            username = default;

            if (!TryGetCurrentSessionUserId(dispatcher, out int currentUserId))
            {
                return false;
            }

            return UsernameTryGet(currentUserId, out username);
        }

        public int? GetCurrentSessionUserId(IMessageDispatcher dispatcher)
        {
            dispatcher.ThrowDispatcherNull();

            int? hostComputerId = HostComputerIdGet(dispatcher);

            if (hostComputerId == null)
            {
                return null;    // Computer is not registered as 'host' within any of the host groups
            }

            // SingleOrDefault throws if the host has more than one active session, and gives null
            // when it has none.
            var currentSession = UserSessionGetActiveHostSession(hostComputerId.Value).SingleOrDefault();

            return currentSession?.UserId;
        }

        public TimeSpan SessionTimeout
        {
            get
            {
                // The configuration holds seconds, for example 300 becomes a five-minute TimeSpan.
                return TimeSpan.FromSeconds(Configuration.Service.General.PendingSessionTimeout);
            }
        }

        public bool TerminatePending
        {
            get
            {
                return Configuration.Service.General.TerminatePendingSessions;
            }
        }

        public IEnumerable<UserSession> UserSessionGet()
        {
            return UserSessionGet(Filter.Default);
        }

        public IEnumerable<UserSession> UserSessionGet(IEnumerable<Filter> filters)
        {
            // The filter expression is compiled to a delegate, so the Where below is the in-memory
            // Enumerable overload: matching rows are selected after loading rather than in the SQL
            // query.
            var expression = ExpressionBuilder.GetExpression<UserSession>(filters).Compile();

            using var context = GetDbNonProxyContext();
            return context.Sessions.AsNoTracking().Include(filters).Where(expression).ToResultSet(filters);
        }

        public UserSession UserSessionGet(int sessionId)
        {
            using var context = GetDbNonProxyContext();
            // Returns null when no session has that id; the entity is read through a context that
            // is disposed on return.
            return context.Sessions.Find(sessionId);
        }

        public UserSession UserSessionGetActive(int userId)
        {
            using var context = GetDbNonProxyContext();
            context.DemandFind<UserMember>(userId);

            // State is tested with HasFlag, so a session counts as active whenever the Active flag
            // is set, whatever other flags it has; more than one active session for the user makes
            // SingleOrDefault throw.
            return context.Sessions.AsNoTracking().Where(x => 
                x.UserId == userId &&
                x.State.HasFlag(SessionState.Active)).SingleOrDefault();
        }

        public IEnumerable<UserSession> UserSessionGetActiveHostSession(int hostId)
        {
            // The context is created inside the delegate, so each attempt made by RetryBeforeThrow
            // works on a new context.
            return DefaultDbContext.RetryBeforeThrow<IEnumerable<UserSession>>(() =>
            {
                using var context = GetDbNonProxyContext();
                context.DemandFind<Host>(hostId);

                // ToList runs the query before the context is disposed; returning the unexecuted
                // query would leave callers enumerating over a disposed context.
                var  result = context.Sessions.AsNoTracking().Where(
                        x => x.HostId == hostId &&
                        x.State.HasFlag(SessionState.Active)).ToList();

                return result;

            }, 10, 100, 1000);
        }

        public int GetActiveSessionCount(int hostId)
        {
            using var context = GetDbNonProxyContext();
            context.DemandFind<Host>(hostId);

            // Counts active sessions on the server side instead of loading them.
            return context.Sessions.AsNoTracking().Where(x => 
                x.HostId == hostId &&
                x.State.HasFlag(SessionState.Active)).Count();
        }

        public IEnumerable<UserSession> UserSessionGetActive()
        {
            using var context = GetDbNonProxyContext();
            
            // Returns every session with the Active flag across all hosts, materialized before the
            // context is disposed.
            return context.Sessions.AsNoTracking().Where(x => 
                x.State.HasFlag(SessionState.Active)).ToList();
        }

        public IEnumerable<UserSession> UserSessionGetPending()
        {
            using var context = GetDbNonProxyContext();

            // Pending is tested as a flag, the same way the active queries test Active.
            return context.Sessions.AsNoTracking().Where(x =>
                x.State.HasFlag(SessionState.Pending)).ToList();
        }

        public DateTime? GetLastUserLogin(int userId)
        {
            using var context = GetDbNonProxyContext();

            // The session with the highest Id is taken as the user's last one, and its CreatedTime
            // is the login time; null when the user has no sessions.
            var session = context.Sessions.AsNoTracking()
                .Where(x => x.UserId == userId)
                .OrderByDescending(x => x.Id)
                .FirstOrDefault();

            return session?.CreatedTime;
        }

        public DateTime? GetLastUserLogout(int userId)
        {
            using var context = GetDbNonProxyContext();

            // Only sessions whose state includes Ended are considered, ordered by Id like the
            // login query; the end time is when the user logged out.
            var session = context.Sessions.AsNoTracking()
                .Where(x => x.UserId == userId &&
                    x.State.HasFlag(SessionState.Ended))
                .OrderByDescending(x => x.Id)
                .FirstOrDefault();

            // Null when the user has no ended session.
            return session?.EndTime;
        }

        public DateTime? GetLastHostUserLogin(int hostId)
        {
            using var context = GetDbNonProxyContext();

            // Same rule as the user login query, applied to the host: the highest session Id on
            // the host gives the last login time, or null if the host has none.
            var session = context.Sessions.AsNoTracking()
                .Where(x => x.HostId == hostId)
                .OrderByDescending(x => x.Id)
                .FirstOrDefault();

            return session?.CreatedTime;
        }
    }
}
