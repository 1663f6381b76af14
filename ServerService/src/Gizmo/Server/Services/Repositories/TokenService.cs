/*
 * Checks whether a stored token matches a given value and confirmation code. Each call takes a new
 * database context from the injected provider and disposes it after the query.
 */
using Gizmo.DAL.Contexts;
using SharedLib;
using Microsoft.EntityFrameworkCore;

namespace Gizmo.Server.Services.Repositories;


[Register(RegisterScope.Scoped, new Type[] { typeof(ITokenService) })]
public sealed class TokenService : ITokenService
{
    private readonly IGizmoDbContextProviderConcrete _dbContextProvider;
    public TokenService(
        IGizmoDbContextProviderConcrete dbContextProvider)
    {
        _dbContextProvider = dbContextProvider;
    }

    public async Task<bool> IsValidAsync(string token, string confirmationCode, TokenType tokenType, CancellationToken cancellationToken = default)
    {
        using DefaultDbContext dbContext = _dbContextProvider.GetDbContext();
        // Only rows with a default Status and a matching Type count. Both strings are lowered
        // before comparing, so "AbC" matches a stored "abc".
        return await dbContext.Tokens
            .Where(e => e.Status == default)
            .Where(e => e.Type == tokenType)
            .Where(e => e.Value.ToLower() == token.ToLower() && e.ConfirmationCode.ToLower() == confirmationCode.ToLower())
            .AnyAsync(cancellationToken);
    }

}
