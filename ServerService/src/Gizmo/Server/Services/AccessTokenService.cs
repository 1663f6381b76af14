/*
 * Issues signed JWT access tokens paired with stored refresh tokens for two account kinds,
 * operators (role "operator") and members (role "user"), and swaps an expired access token plus a
 * refresh token for a new pair. Login methods find the account by case-insensitive username, check
 * its state and password, build a claim list and pass it to CompleteTokenResult, which signs the
 * JWT and saves a new refresh-token row. Refresh methods read the user id from the old JWT after
 * checking its signature but not its lifetime. They revoke the presented refresh token inside a
 * RepeatableRead transaction, check it, reload the user and finish through the same path. The
 * signing secret is read from the current web options on every call. Failures reach callers as
 * HttpResponseException with an HTTP status code.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.EntityFrameworkCore;
using System.IdentityModel.Tokens.Jwt;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Shared;
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using SharedLib;
using SharedLib.Configuration;

namespace Gizmo.Server.Services
{
    /// <summary>
    /// The service keeps no per-request state; each public method opens its own database context
    /// and disposes it when it returns or throws.
    /// </summary>
    [Register(typeof(IAccessTokenService))]
    public sealed class AccessTokenService : IAccessTokenService
    {
        /// <summary>
        /// Read only through GetJwtTokenSecret, using CurrentValue each time, so a changed secret
        /// applies to the next token signed or validated.
        /// </summary>
        private readonly IOptionsMonitor<ServiceWebConfig> _webOptions;
        /// <summary>
        /// Each public method asks this provider for a non-proxy context and disposes it with a
        /// using block.
        /// </summary>
        private readonly IGizmoDbContextProviderConcrete _dbContextProvider;
        /// <summary>
        /// Access-token lifetime passed by CompleteTokenResult: 86400 seconds is 24 hours. Refresh
        /// tokens created there get no expiry.
        /// </summary>
        private const int DEFAULT_TOKEN_EXPIRATION_SECONDS = 86400;

        public AccessTokenService(IGizmoDbContextProviderConcrete dbContextProvider, IOptionsMonitor<ServiceWebConfig> webOptions)
        {
            _dbContextProvider = dbContextProvider;
            _webOptions = webOptions;
        }

        /// <summary>
        /// Operator login. Returns a new access and refresh token pair, or throws 400 for blank
        /// input and 401 for any credential or account problem.
        /// </summary>
        public async Task<AuthTokenResultModel> AccessToken(AccessTokenRequestModel model, CancellationToken cancellationToken)
        {
            // Blank or whitespace-only values are rejected with 400 before any database work is
            // done.
            if (string.IsNullOrWhiteSpace(model.Username))
                throw new HttpResponseException(HttpStatusCode.BadRequest, "Username not specified.");

            if (string.IsNullOrWhiteSpace(model.Password))
                throw new HttpResponseException(HttpStatusCode.BadRequest, "Password not specified.");

            using (var dbContext = _dbContextProvider.GetDbNonProxyContext())
            {
                // Both sides are lowered, so "Admin" and "admin" match the same row.
                // SingleOrDefaultAsync returns null when nothing matches and throws if two
                // operators match. Password and Salt project to null when the user has no
                // credential row.
                var credentialsEntry = await (from e in dbContext.UsersOperator
                                              where e.Username.ToLower() == model.Username.ToLower()
                                              select new
                                              {
                                                  e.Id,
                                                  e.Username,
                                                  e.Email,
                                                  e.IsDeleted,
                                                  e.IsDisabled,
                                                  Password = e.UserCredential != null ? e.UserCredential.Password : null,
                                                  Salt = e.UserCredential != null ? e.UserCredential.Salt : null,
                                                  Permissions = e.Permissions.Select(p => new
                                                  {
                                                      p.Type,
                                                      p.Value
                                                  })
                                              })
                                              .SingleOrDefaultAsync(cancellationToken);

                // A missing user, a deleted or disabled account, a missing hash or salt, and a
                // wrong password all give the same 401, so the response does not show which check
                // failed. Because of the short-circuit order, CredentialsIsPasswordValid is only
                // called when both salt and hash are present.
                if (credentialsEntry == null || credentialsEntry.IsDeleted || credentialsEntry.IsDisabled || credentialsEntry.Password == null || credentialsEntry.Salt == null || !dbContext.CredentialsIsPasswordValid(model.Password, credentialsEntry.Salt, credentialsEntry.Password))
                    throw new HttpResponseException(HttpStatusCode.Unauthorized, "Unauthorized.");

                // Base claims: the email (an empty string when null), a fixed "operator" role, the
                // username and the numeric id. The refresh methods later parse the id claim back
                // out of the token.
                var claims = new List<Claim>
                {
                    new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress", credentialsEntry.Email??string.Empty),
                    new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", "operator"),
                    new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", credentialsEntry.Username),
                    new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", credentialsEntry.Id.ToString())
                };

                // Branch and register ids come from the request, not from the database, and are
                // added only when supplied.
                if (model.BranchId != null)
                {
                    claims.Add(new Claim("branch", model.BranchId.Value.ToString()));
                }

                if (model.RegisterId != null)
                {
                    claims.Add(new Claim("register", model.RegisterId.Value.ToString()));
                }

                // Claim does not override equality, so Union keeps every permission claim, even
                // one whose type and value repeat a base claim. The sequence is enumerated later,
                // when SecurityTokenCreate builds the ClaimsIdentity.
                var userClaims = claims.Union(credentialsEntry.Permissions.Select(permission => new Claim(permission.Type, permission.Value)));
                // The open context is passed on so the new refresh-token row is saved before the
                // using block disposes it.
                return await CompleteTokenResult(credentialsEntry.Id, userClaims, dbContext, cancellationToken);
            }
        }

        /// <summary>
        /// Operator refresh. The old access token may be expired but must carry a valid signature.
        /// The refresh token must exist, be usable, be unexpired and belong to the same user id.
        /// </summary>
        public async Task<AuthTokenResultModel> AccessTokenRefresh(AccessTokenRefreshRequestModel model, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(model.Token))
                throw new HttpResponseException(HttpStatusCode.BadRequest, "Invalid token.");

            if (string.IsNullOrWhiteSpace(model.RefreshToken))
                throw new HttpResponseException(HttpStatusCode.BadRequest, "Invalid refresh token.");

            // The secret is the same one used at issue, so tokens signed under an earlier secret
            // fail validation below.
            var secret = GetJwtTokenSecret();
            ClaimsPrincipal? p = null;

            // Any failure from parsing or signature validation becomes 401 "Invalid token." here;
            // the member refresh reports the same cases as 400.
            try
            {
                p = GetPrincipalFromExpiredToken(model.Token, secret);
            }
            catch (ArgumentException)
            {
                throw new HttpResponseException(HttpStatusCode.Unauthorized, "Invalid token.");
            }
            catch (Exception)
            {
                throw new HttpResponseException(HttpStatusCode.Unauthorized, "Invalid token.");
            }

            // The name-identifier claim carries the user id written at issue. A missing claim, or
            // a value that does not parse as an int, such as "abc", gives 401.
            var claim = p.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");

            if (claim == null || !int.TryParse(claim.Value, out var tokenUserId))
            {
                throw new HttpResponseException(HttpStatusCode.Unauthorized, "Token claims invalid.");
            }

            using (var dbContext = _dbContextProvider.GetDbNonProxyContext())
            {
                // The transaction is committed only in the Valid branch below. On every other path
                // it is disposed without a commit at the end of the using block, which rolls back
                // anything it holds.
                using (var tran = dbContext.Database.BeginTransaction(IsolationLevel.RepeatableRead))
                {

                    // Revoke refresh token
                    var refreshTokenEntry = await (from e in dbContext.Tokens
                                                   where e.Value == model.RefreshToken
                                                   select new
                                                   {
                                                       // Only the id, expiry, status and owner are loaded;
                                                       // the lookup matches the presented token value
                                                       // exactly.
                                                       e.Id,
                                                       e.Expires,
                                                       e.Status,
                                                       e.UserId
                                                   })
                                                   .SingleOrDefaultAsync(cancellationToken);

                    // A token that is still Valid is revoked before the checks below run. A Valid
                    // token is therefore used up by this call, even if a later check throws.
                    if (refreshTokenEntry != null && refreshTokenEntry.Status == TokenStatus.Valid)
                    {
                        // A stub holding only the key is attached, and just Status, ModifiedById
                        // and ModifiedTime are flagged as modified. The UPDATE therefore touches
                        // those three columns without loading the full row, and records the
                        // token's owner as the modifier.
                        var tokenToRevoke = new Token { Id = refreshTokenEntry.Id, ModifiedById = refreshTokenEntry.UserId, ModifiedTime = InternalDate.UtcNow, IgnoreUpdatedUpdate = true };
                        tokenToRevoke.Status = TokenStatus.Revoked;
                        dbContext.Tokens.Attach(tokenToRevoke);
                        dbContext.Entry(tokenToRevoke).Property(e => e.Status).IsModified = true;
                        dbContext.Entry(tokenToRevoke).Property(e => e.ModifiedById).IsModified = true;
                        dbContext.Entry(tokenToRevoke).Property(e => e.ModifiedTime).IsModified = true;
                        await dbContext.SaveChangesAsync(cancellationToken);

                        tran.Commit();
                    }

                    // An unknown refresh token gives 400.
                    if (refreshTokenEntry == null)
                        throw new HttpResponseException(HttpStatusCode.BadRequest, "Specified refresh token not found.");

                    // Status here is the value read before the revoke. A token that was Valid
                    // passes; one already Expired or Revoked, or one with no owner, gives 400.
                    if (!refreshTokenEntry.UserId.HasValue || refreshTokenEntry.Status == TokenStatus.Expired || refreshTokenEntry.Status == TokenStatus.Revoked)
                        throw new HttpResponseException(HttpStatusCode.BadRequest, "Specified refresh token not usable.");


                    // The check compares against local DateTime.Now, the same clock
                    // CreateTokenEntity uses to set Expires. Rows made by CompleteTokenResult have
                    // a null Expires and skip this check.
                    if (refreshTokenEntry?.Expires != null && refreshTokenEntry?.Expires <= DateTime.Now)
                        throw new HttpResponseException(HttpStatusCode.BadRequest, "Refresh token expired.");

                    // The refresh token must belong to the user named in the old JWT. For example,
                    // JWT user 7 presenting a token owned by user 9 gets 400.
                    if (tokenUserId != refreshTokenEntry?.UserId)
                        throw new HttpResponseException(HttpStatusCode.BadRequest, "Refresh token owner missmatch.");

                    refreshTokenEntry = null;
                }

                // The user is reloaded by id with no password check; the signed JWT and the
                // refresh token stand in for credentials. Permissions are read fresh, so the new
                // token reflects current grants, not those in the old JWT.
                var userEntry = await (from e in dbContext.UsersOperator
                                       where e.Id == tokenUserId
                                       select new
                                       {
                                           e.Id,
                                           e.Username,
                                           e.Email,
                                           e.IsDeleted,
                                           e.IsDisabled,
                                           Permissions = e.Permissions.Select(p => new
                                           {
                                               p.Type,
                                               p.Value
                                           })
                                       })
                                       .SingleOrDefaultAsync(cancellationToken);

                // A user deleted or disabled since the old token was issued is refused with 401.
                if (userEntry == null || userEntry.IsDisabled || userEntry.IsDeleted)
                    throw new HttpResponseException(HttpStatusCode.Unauthorized, "Unauthorized.");

                // Claims are rebuilt just as at operator login. Branch and register come from the
                // refresh request, so they may differ from those in the old token.
                var claims = new List<Claim>
                {
                    new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress", userEntry.Email??string.Empty),
                    new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", "operator"),
                    new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", userEntry.Username),
                    new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", userEntry.Id.ToString())
                };

                if (model.BranchId != null)
                {
                    claims.Add(new Claim("branch", model.BranchId.Value.ToString()));
                }

                if (model.RegisterId != null)
                {
                    claims.Add(new Claim("register", model.RegisterId.Value.ToString()));
                }

                var userClaims = claims.Union(userEntry.Permissions.Select(permission => new Claim(permission.Type, permission.Value)));
                // Returns a new JWT together with a new refresh token; the presented one was
                // revoked above if it was Valid.
                return await CompleteTokenResult(userEntry.Id, userClaims, dbContext, cancellationToken);
            }
        }

        /// <summary>
        /// Member login. It follows the operator overload but queries UsersMember, sets the role
        /// "user" and adds no branch or register claims.
        /// </summary>
        public async Task<AuthTokenResultModel> AccessToken(UserAccessTokenRequestModel model, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(model.Username))
                throw new HttpResponseException(HttpStatusCode.BadRequest, "Username not specified.");

            if (string.IsNullOrWhiteSpace(model.Password))
                throw new HttpResponseException(HttpStatusCode.BadRequest, "Password not specified.");

            using (var dbContext = _dbContextProvider.GetDbNonProxyContext())
            {
                // Same case-insensitive match as for operators. Two members whose usernames differ
                // only by case make SingleOrDefaultAsync throw.
                var credentialsEntry = await (from e in dbContext.UsersMember
                                              where e.Username.ToLower() == model.Username.ToLower()
                                              select new
                                              {
                                                  e.Id,
                                                  e.Username,
                                                  e.Email,
                                                  e.IsDeleted,
                                                  e.IsDisabled,
                                                  Password = e.UserCredential != null ? e.UserCredential.Password : null,
                                                  Salt = e.UserCredential != null ? e.UserCredential.Salt : null,
                                                  Permissions = e.Permissions.Select(p => new
                                                  {
                                                      p.Type,
                                                      p.Value
                                                  })
                                              })
                                              .SingleOrDefaultAsync(cancellationToken);

                // Every credential or account-state failure gives the same 401.
                if (credentialsEntry == null || credentialsEntry.IsDeleted || credentialsEntry.IsDisabled || credentialsEntry.Password == null || credentialsEntry.Salt == null || !dbContext.CredentialsIsPasswordValid(model.Password, credentialsEntry.Salt, credentialsEntry.Password))
                    throw new HttpResponseException(HttpStatusCode.Unauthorized, "Unauthorized.");

                // Member tokens carry the fixed role "user" in place of "operator".
                var claims = new List<Claim>
                {
                    new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress", credentialsEntry.Email??string.Empty),
                    new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", "user"),
                    new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", credentialsEntry.Username),
                    new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", credentialsEntry.Id.ToString())
                };

                var userClaims = claims.Union(credentialsEntry.Permissions.Select(permission => new Claim(permission.Type, permission.Value)));
                // Issues the pair through the same path as operators, with the same 24-hour JWT
                // and a refresh token with no expiry.
                return await CompleteTokenResult(credentialsEntry.Id, userClaims, dbContext, cancellationToken);
            }
        }

        /// <summary>
        /// Member refresh. It mirrors the operator refresh, but token parse and claim failures give
        /// 400 rather than 401, and the user is reloaded from UsersMember.
        /// </summary>
        public async Task<AuthTokenResultModel> AccessTokenRefresh(UserAccessTokenRefreshRequestModel model, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(model.Token))
                throw new HttpResponseException(HttpStatusCode.BadRequest, "Invalid token.");

            if (string.IsNullOrWhiteSpace(model.RefreshToken))
                throw new HttpResponseException(HttpStatusCode.BadRequest, "Invalid refresh token.");

            var secret = GetJwtTokenSecret();
            ClaimsPrincipal? p = null;

            // Every exception from validation, including a bad signature, becomes 400 "Invalid
            // token." in this overload.
            try
            {
                p = GetPrincipalFromExpiredToken(model.Token, secret);
            }
            catch (ArgumentException)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest, "Invalid token.");
            }
            catch (Exception)
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest, "Invalid token.");
            }

            // A missing or non-integer id claim gives 400 here.
            var claim = p.FindFirst("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier");

            if (claim == null || !int.TryParse(claim.Value, out var tokenUserId))
            {
                throw new HttpResponseException(HttpStatusCode.BadRequest, "Token claims invalid.");
            }

            using (var dbContext = _dbContextProvider.GetDbNonProxyContext())
            {
                // Committed only when a Valid token is revoked; otherwise disposal at the end of
                // the block rolls the transaction back.
                using (var tran = dbContext.Database.BeginTransaction(IsolationLevel.RepeatableRead))
                {

                    // Revoke refresh token
                    var refreshTokenEntry = await (from e in dbContext.Tokens
                                                   where e.Value == model.RefreshToken
                                                   select new
                                                   {
                                                       e.Id,
                                                       e.Expires,
                                                       e.Status,
                                                       e.UserId
                                                   }
                         ).SingleOrDefaultAsync(cancellationToken);

                    // The stub-attach revoke updates only status and audit columns, and it is
                    // committed before the usability checks.
                    if (refreshTokenEntry != null && refreshTokenEntry.Status == TokenStatus.Valid)
                    {
                        var tokenToRevoke = new Token { Id = refreshTokenEntry.Id, ModifiedById = refreshTokenEntry.UserId, ModifiedTime = InternalDate.UtcNow, IgnoreUpdatedUpdate = true };
                        tokenToRevoke.Status = TokenStatus.Revoked;
                        dbContext.Tokens.Attach(tokenToRevoke);
                        dbContext.Entry(tokenToRevoke).Property(e => e.Status).IsModified = true;
                        dbContext.Entry(tokenToRevoke).Property(e => e.ModifiedById).IsModified = true;
                        dbContext.Entry(tokenToRevoke).Property(e => e.ModifiedTime).IsModified = true;
                        await dbContext.SaveChangesAsync(cancellationToken);

                        tran.Commit();
                    }

                    if (refreshTokenEntry == null)
                        throw new HttpResponseException(HttpStatusCode.BadRequest, "Specified refresh token not found.");

                    // The status tested is the one read before the revoke, so only tokens that
                    // were already Expired or Revoked, or that have no owner, fail here.
                    if (!refreshTokenEntry.UserId.HasValue || refreshTokenEntry.Status == TokenStatus.Expired || refreshTokenEntry.Status == TokenStatus.Revoked)
                        throw new HttpResponseException(HttpStatusCode.BadRequest, "Specified refresh token not usable.");

                    // Both sides use local time. Rows created by CompleteTokenResult have no
                    // expiry and always pass.
                    if (refreshTokenEntry?.Expires != null && refreshTokenEntry?.Expires <= DateTime.Now)
                        throw new HttpResponseException(HttpStatusCode.BadRequest, "Refresh token expired.");

                    // Owner mismatch between the JWT id and the refresh-token row gives 400.
                    if (tokenUserId != refreshTokenEntry?.UserId)
                        throw new HttpResponseException(HttpStatusCode.BadRequest, "Refresh token owner missmatch.");

                    refreshTokenEntry = null;
                }

                // The member is reloaded by id so that account state and permissions are current.
                var userEntry = await (from e in dbContext.UsersMember
                                       where e.Id == tokenUserId
                                       select new
                                       {
                                           e.Id,
                                           e.Username,
                                           e.Email,
                                           e.IsDeleted,
                                           e.IsDisabled,
                                           Permissions = e.Permissions.Select(p => new
                                           {
                                               p.Type,
                                               p.Value
                                           })
                                       })
                                       .SingleOrDefaultAsync(cancellationToken);

                // Members deleted or disabled since issue get 401.
                if (userEntry == null || userEntry.IsDisabled || userEntry.IsDeleted)
                    throw new HttpResponseException(HttpStatusCode.Unauthorized, "Unauthorized.");

                // Role "user", and no branch or register claims for members.
                var claims = new List<Claim>
                {
                    new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress", userEntry.Email??string.Empty),
                    new Claim("http://schemas.microsoft.com/ws/2008/06/identity/claims/role", "user"),
                    new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name", userEntry.Username),
                    new Claim("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/nameidentifier", userEntry.Id.ToString())
                };

                var userClaims = claims.Union(userEntry.Permissions.Select(permission => new Claim(permission.Type, permission.Value)));
                return await CompleteTokenResult(userEntry.Id, userClaims, dbContext, cancellationToken);
            }
        }


        /// <summary>
        /// Signs the claims into a 24-hour JWT and serializes it, then adds a refresh-token row
        /// owned by userId with no expiry and saves it through the caller's context. If the save
        /// throws, no token is returned, even though the JWT was already built.
        /// </summary>
        private async Task<AuthTokenResultModel> CompleteTokenResult(int userId, IEnumerable<Claim> claims, DefaultDbContext dbContext, CancellationToken cancellationToken)
        {
            // The secret is read again here, not passed in, so login and refresh share one source.
            var secret = GetJwtTokenSecret();
            var securityToken = SecurityTokenCreate(secret, claims, DEFAULT_TOKEN_EXPIRATION_SECONDS);
            var token = SecurityTokenCreate(securityToken);

            // The refresh-token value is a fresh GUID in "N" format: 32 hex digits with no
            // hyphens.
            var refreshTokenEntry = CreateTokenEntity(userId);

            dbContext.Tokens.Add(refreshTokenEntry);
            await dbContext.SaveChangesAsync(cancellationToken);

            return new AuthTokenResultModel
            {
                Token = token,
                RefreshToken = refreshTokenEntry.Value
            };
        }

        /// <summary>
        /// Only a null setting falls back to WebStartup.DEFAULT_JWT_SECRET. An empty or blank
        /// setting passes through and is then rejected by the IsNullOrWhiteSpace guards with
        /// ArgumentNullException.
        /// </summary>
        private string GetJwtTokenSecret()
        {
            return _webOptions.CurrentValue.TokenSecret ?? Web.WebStartup.DEFAULT_JWT_SECRET;
        }

        /// <summary>
        /// Builds an unsaved refresh-token row owned and created by userId. With
        /// expiresAfterSeconds 3600, Expires is local now plus one hour; when it is omitted, as
        /// CompleteTokenResult does, Expires is null.
        /// </summary>
        private static Token CreateTokenEntity(int userId, int? expiresAfterSeconds = null)
        {

            return new Token
            {
                UserId = userId,
                CreatedById = userId,
                Expires = expiresAfterSeconds.HasValue ? DateTime.Now.AddSeconds(expiresAfterSeconds.Value) : (DateTime?)null,
                Type = TokenType.Default,
                Value = Guid.NewGuid().ToString("N"),
                CreatedTime = DateTime.Now,
                IgnoreCreatedUpdate = true
            };
        }
        /// <summary>
        /// Builds a JWT from the claims. The 1800-second default applies only when the argument is
        /// omitted; CompleteTokenResult passes 86400, and an explicit null leaves out the expiry.
        /// IssuedAt and Expires use UTC.
        /// </summary>
        private static SecurityToken SecurityTokenCreate(string secretKey, IEnumerable<Claim> claims, int? expiresAfterSeconds = 1800)
        {
            if (string.IsNullOrWhiteSpace(secretKey))
                throw new ArgumentNullException(nameof(secretKey));

            // HMAC-SHA256 over the UTF-8 bytes of the secret. The handler writes this algorithm
            // into the header as HS256, which GetPrincipalFromExpiredToken requires.
            var signingCredentials = SigningCredentialsCreate(secretKey);
            // The claims go into an identity whose authentication type is the JWT bearer scheme
            // name.
            var claimsIdentity = new ClaimsIdentity(claims, JwtBearerDefaults.AuthenticationScheme);
            var securityTokenHandler = new JwtSecurityTokenHandler();
            
            var now = DateTime.UtcNow;
            var expires = expiresAfterSeconds.HasValue ? now.AddSeconds(expiresAfterSeconds.Value) : (DateTime?)null;

            var securityTokenDescriptor = new SecurityTokenDescriptor
            { 
                Subject = claimsIdentity,
                SigningCredentials = signingCredentials,
                Expires = expires,
                IssuedAt = now,
                NotBefore = null
            };

            // This only builds the token object; SecurityTokenCreate(SecurityToken) turns it into
            // the compact string returned to clients.
            var key = securityTokenHandler.CreateToken(securityTokenDescriptor);

            return key;
        }

        /// <summary>
        /// Serializes the token to the compact header.payload.signature form. A null token throws
        /// ArgumentNullException.
        /// </summary>
        private static string SecurityTokenCreate(SecurityToken securityToken)
        {
            if (securityToken == null)
                throw new ArgumentNullException(nameof(securityToken));

            var securityTokenHandler = new JwtSecurityTokenHandler();
            var token = securityTokenHandler.WriteToken(securityToken);

            return token;
        }

        /// <summary>
        /// Recovers the claims from a token that may be expired. The signature is checked against
        /// the secret, while issuer, audience and lifetime are not. ValidateToken throws on a
        /// malformed token or a bad signature, and both refresh methods turn that into an HTTP
        /// error.
        /// </summary>
        private static ClaimsPrincipal GetPrincipalFromExpiredToken(string token, string secretKey)
        {
            if (string.IsNullOrWhiteSpace(token))
                throw new ArgumentNullException(nameof(token));

            if (string.IsNullOrWhiteSpace(secretKey))
                throw new ArgumentNullException(nameof(secretKey));

            var securtyKey = SecurtyKeyCreate(secretKey);
            // ValidateLifetime is false so that an expired access token can still be exchanged.
            // The signing key check is what ties the token to this server's secret.
            var tokenValidationParameters = new TokenValidationParameters
            {
                ValidateAudience = false,
                ValidateIssuer = false,
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = securtyKey,
                ValidateLifetime = false
            };

            var securityTokenHandler = new JwtSecurityTokenHandler();
            var principal = securityTokenHandler.ValidateToken(token, tokenValidationParameters, out var securityToken);
            var jwtSecurityToken = securityToken as JwtSecurityToken;

            // The header algorithm must be HS256, compared without regard to case. Any other
            // algorithm, or a token that is not a JwtSecurityToken, throws SecurityTokenException.
            if (jwtSecurityToken == null ||
                !jwtSecurityToken.Header.Alg.Equals(SecurityAlgorithms.HmacSha256, StringComparison.InvariantCultureIgnoreCase))
                throw new SecurityTokenException("Invalid token");

            return principal;
        }

        /// <summary>
        /// The key is the raw UTF-8 bytes of the secret; for example, "abc" gives a 3-byte key.
        /// Signing and validation both build their keys here, so they always agree for the same
        /// secret.
        /// </summary>
        private static SymmetricSecurityKey SecurtyKeyCreate(string secretKey)
        {
            if (string.IsNullOrWhiteSpace(secretKey))
                throw new ArgumentNullException(nameof(secretKey));

            var key = Encoding.UTF8.GetBytes(secretKey);
            var securtyKey = new SymmetricSecurityKey(key);
            return securtyKey;
        }

        /// <summary>
        /// Pairs the symmetric key with HMAC-SHA256 for signing. A blank secret throws before any
        /// key is built.
        /// </summary>
        private static SigningCredentials SigningCredentialsCreate(string secretKey)
        {
            if (string.IsNullOrWhiteSpace(secretKey))
                throw new ArgumentNullException(nameof(secretKey));

            var securtyKey = SecurtyKeyCreate(secretKey);

            return new SigningCredentials(securtyKey, SecurityAlgorithms.HmacSha256Signature);
        }
    }
}
