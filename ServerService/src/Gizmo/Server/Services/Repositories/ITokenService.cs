/*
 * Contract for checking a token and confirmation code of a given TokenType, answering true or
 * false.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface ITokenService {
        Task<bool> IsValidAsync(string token, string confirmationCode, TokenType tokenType, CancellationToken cancellationToken = default);
    }
}
