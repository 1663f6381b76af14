using Gizmo.DAL.Entities;
using Gizmo.Server.Models;
using System.Linq;

namespace ServerService
{
    /// <summary>
    /// Extension methods that build user projections on an IQueryable, so the filtering and the
    /// projection stay in one database query.
    /// </summary>
    public static class UserInfoQueryExtensions
    {
        /// <summary>
        /// Users as sign-in sees them: names, state, credentials and permissions (run by the database).
        /// </summary>
        public static IQueryable<UserInfo> GetUserInfoQuery(this IQueryable<User> users)
        {
            // The whole projection runs inside the query, including the type tests for Email and
            // the nested permission list, so only members the provider can translate may be used
            // here. Users that are neither members nor operators get a null Email.
            return users.Select(user => new UserInfo
            {
                Id = user.Id,
                Username = user.Username,
                Email = user is UserMember ? ((UserMember)user).Email : user is UserOperator ? ((UserOperator)user).Email : null,
                IsDeleted = user.IsDeleted,
                IsDisabled = user.IsDisabled,
                Password = user.UserCredential.Password,
                Salt = user.UserCredential.Salt,
                Permissions = user.Permissions.Select(permission => new PermissionInfo { Type = permission.Type, Value = permission.Value }).ToList()
            });
        }
    }
}
