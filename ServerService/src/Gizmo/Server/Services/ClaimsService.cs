/*
 * Checks a username and password against either the member or the operator user set and, on
 * success, builds a ClaimsPrincipal for the account. The caller picks the set with normalUser. The
 * row is read through a short-lived context and must exist, be active and hold credentials, and
 * the context then verifies the password against the stored salt and hash. Every failed check
 * returns null rather than throwing, so callers cannot tell the reasons apart. The identity
 * carries email, role, name and id claims plus one claim per stored permission, under the given
 * scheme.
 */
using Gizmo.DAL.Contexts;
using Gizmo.Server.Models;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services
{
    /// <summary>
    /// Registered for dependency injection; keeps no per-call state, only the context provider.
    /// </summary>
    [Register]
    public sealed class ClaimsService
    {
        /// <summary>
        /// Each call opens its own context from this provider and disposes it before returning.
        /// </summary>
        private readonly IGizmoDbContextProviderConcrete _dbContextProvider;

        public ClaimsService(IGizmoDbContextProviderConcrete dbContextProvider)
        {
            _dbContextProvider = dbContextProvider;
        }

        /// <summary>
        /// A blank or whitespace-only username or password throws ArgumentNullException before any
        /// database access, while an unknown account or a wrong password returns null.
        /// </summary>
        public async Task<ClaimsPrincipal> GetPrincipalAsync(string username, string password, bool normalUser = false, string scheme = "Bearer", CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentNullException(nameof(username));
            }

            if (string.IsNullOrWhiteSpace(password))
            {
                throw new ArgumentNullException(nameof(password));
            }

            using (var cx = _dbContextProvider.GetDbNonProxyContext())
            {
                UserInfo? user;

                if(normalUser)
                {
                    // Both sides are lowered, so "Alice" and "ALICE" find the same row;
                    // SingleOrDefaultAsync gives null when nothing matches and throws when several
                    // rows match.
                    user = await cx.UsersMember
                        .Where(user => user.Username.ToLower() == username.ToLower())
                        .Select(user => new UserInfo
                        {
                            Id = user.Id,
                            Username = user.Username,
                            Email = user.Email,
                            IsDeleted = user.IsDeleted,
                            IsDisabled = user.IsDisabled,
                            Password = user.UserCredential != null ? user.UserCredential.Password : null,
                            Salt = user.UserCredential != null ? user.UserCredential.Salt : null,
                            Permissions = user.Permissions.Select(p => new PermissionInfo
                            {
                                Type = p.Type,
                                Value = p.Value
                            })
                        }).SingleOrDefaultAsync(cancellationToken);
                }
                else 
                {
                    // This is the same query against the operator set, and its projection has to
                    // stay in step with the member branch above.
                    user = await cx.UsersOperator
                        .Where(user => user.Username.ToLower() == username.ToLower())
                        .Select(user => new UserInfo
                        {
                            Id = user.Id,
                            Username = user.Username,
                            Email = user.Email,
                            IsDeleted = user.IsDeleted,
                            IsDisabled = user.IsDisabled,
                            Password = user.UserCredential != null ? user.UserCredential.Password : null,
                            Salt = user.UserCredential != null ? user.UserCredential.Salt : null,
                            Permissions = user.Permissions.Select(p => new PermissionInfo
                            {
                                Type = p.Type,
                                Value = p.Value
                            })
                        }).SingleOrDefaultAsync(cancellationToken);
                }

                if (user == null)
                {
                    return null;
                }

                // Deleted or disabled accounts fail exactly like an unknown username.
                if (user.IsDeleted || user.IsDisabled)
                {
                    return null;
                }

                // An account with no credential row gets null Password and Salt from the
                // projection, so it can never sign in with a password.
                if (user.Password == null || user.Salt == null)
                {
                    return null;
                }

                // The context does the hash comparison, using the stored salt and password hash.
                if (!cx.CredentialsIsPasswordValid(password, user.Salt, user.Password))
                {
                    return null;
                }

                // The role is "User" for members and "Operator" otherwise. Email falls back to
                // empty because Claim rejects a null value. The name claim uses the stored casing
                // of the username, not the typed one.
                List<Claim> claims = new()
                {
                    new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress", user.Email ?? string.Empty),
                    new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", normalUser ? "User" : "Operator"),
                    new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", user.Username),
                    new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", user.Id.ToString()),
                };

                //Add permissions
                var claimsPermissions = user.Permissions.Select(permission =>
                {
                    // Each permission's type and value become the claim's type and value as
                    // stored.
                    return new Claim(permission.Type, permission.Value);
                });

                // The permission claims follow the four fixed claims in the final list.
                claims = claims.Union(claimsPermissions).ToList(); 

                // The scheme becomes the identity's authentication type, and a non-empty value
                // makes IsAuthenticated true.
                ClaimsIdentity identity = new(claims, scheme);
                ClaimsPrincipal claimsPrincipal = new(identity);

                return claimsPrincipal;
            }
        }
    }
}
