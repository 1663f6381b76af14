/*
 * Declares asynchronous operations that issue and refresh access tokens. Each operation is
 * overloaded for a plain request model and a user request model, and all four return an
 * AuthTokenResultModel and take a cancellation token.
 */
using Gizmo.Web.Api.Models;

namespace Gizmo.Server.Services;

public interface IAccessTokenService
{
    Task<AuthTokenResultModel> AccessToken(AccessTokenRequestModel model, CancellationToken cancellationToken);

    Task<AuthTokenResultModel> AccessToken(UserAccessTokenRequestModel model, CancellationToken cancellationToken);

    Task<AuthTokenResultModel> AccessTokenRefresh(AccessTokenRefreshRequestModel model, CancellationToken cancellationToken);

    Task<AuthTokenResultModel> AccessTokenRefresh(UserAccessTokenRefreshRequestModel model, CancellationToken cancellationToken);
}
