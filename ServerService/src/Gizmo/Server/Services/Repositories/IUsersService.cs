/*
 * Contract that resolves one user name, email or mobile string to a recovery method or a user
 * match result; the UserMatchType enum beside it names None, Multiple and three identifier kinds.
 */
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public enum UserMatchType
    {
        None,
        Multiple,
        Username,
        Email,
        MobilePhone
    }

    public interface IUsersService
    {
        Task<UserRecoveryMethodGetResultModel> RecoveryMethodGetAsync(string userNameEmailOrMobile, CancellationToken cancellationToken = default);
        Task<UserMatchResult> FindUserAsync(string userNameEmailOrMobile, CancellationToken cancellationToken = default);
    }
}
