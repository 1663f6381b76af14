/*
 * Reads user groups and converts each group's RequiredUserInfo flag value into a model with one
 * boolean per user field. One method reads the group marked as default, the other a group chosen
 * by id; both open and dispose their own non-proxy context and return null when no group matches.
 * The flag-to-model conversion is written out the same way in both methods, so a new UserInfoTypes
 * member has to be added in both places.
 */
using Microsoft.EntityFrameworkCore;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.Logging;
using SharedLib;
using Gizmo.DAL;
using Microsoft.Extensions.DependencyInjection;

namespace Gizmo.Server.Services.Repositories
{
    [Register(typeof(IUserGroupsService))]
    public sealed class UserGroupsService : IUserGroupsService
    {
        /// <summary>
        /// Source of database contexts; each method creates and disposes its own.
        /// </summary>
        private readonly IGizmoDbContextProviderConcrete _dbContextProvider;
        private readonly ILogger _logger;
        private readonly IDatabaseLogService _databaseLog;

        public UserGroupsService(IGizmoDbContextProviderConcrete dbContextProvider,
            IDatabaseLogService databaseLogService, ILogger<UserAgreementsService> logger)
        {
            _dbContextProvider = dbContextProvider;
            _databaseLog = databaseLogService;
            _logger = logger;
        }
        private ILogger Logger => _logger;

        /// <summary>
        /// Retrieves the required user info of the default user group.
        /// </summary>
        /// <returns>Required user information</returns>
        public async Task<UserModelRequiredInfo?> GetDefaultUserGroupRequiredInfoAsync()
        {
            using (var cx = _dbContextProvider.GetDbNonProxyContext())
            {
                // There is no ordering, so if more than one group has IsDefault set, the database
                // decides which one is returned.
                var userGroup = await cx.UserGroups.Where(a => a.IsDefault).FirstOrDefaultAsync();
                if (userGroup is not null)
                {
                    // Each field is true when its flag is set: a value of FirstName | Email gives
                    // FirstName and Email true and every other field false.
                    var requiredInfo = new UserModelRequiredInfo
                    {
                        FirstName = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.FirstName),
                        LastName = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.LastName),
                        BirthDate = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.BirthDate),
                        Address = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.Address),
                        City = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.City),
                        PostCode = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.PostCode),
                        State = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.State),
                        Country = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.Country),
                        Email = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.Email),
                        Phone = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.Phone),
                        Mobile = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.Mobile),
                        Sex = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.Sex),
                        Password = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.Password),
                    };

                    // The model is built from values already loaded, so returning inside the using
                    // block is fine; the context is disposed on the way out.
                    return requiredInfo;
                }
            }

            // Reached only when no group is marked as default.
            return null;
        }

        /// <summary>
        /// Retrieves the required user info of a specified user group.
        /// </summary>
        /// <param name="userGroupId">User group identifier</param>
        /// <returns>Required user information</returns>
        public async Task<UserModelRequiredInfo?> GetUserGroupRequiredInfoAsync(int userGroupId)
        {
            using (var cx = _dbContextProvider.GetDbNonProxyContext())
            {
                // Id is the key, so at most one group matches.
                var userGroup = await cx.UserGroups.Where(a => a.Id == userGroupId).FirstOrDefaultAsync();
                if (userGroup is not null)
                {
                    // Same flag mapping as in the default-group method; both must be kept in step.
                    var requiredInfo = new UserModelRequiredInfo
                    {
                        FirstName = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.FirstName),
                        LastName = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.LastName),
                        BirthDate = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.BirthDate),
                        Address = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.Address),
                        City = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.City),
                        PostCode = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.PostCode),
                        State = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.State),
                        Country = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.Country),
                        Email = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.Email),
                        Phone = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.Phone),
                        Mobile = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.Mobile),
                        Sex = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.Sex),
                        Password = userGroup.RequiredUserInfo.HasFlag(UserInfoTypes.Password),
                    };

                    return requiredInfo;
                }
            }

            // Reached only when no group has the given id.
            return null;
        }
    }
}
