using Gizmo.DAL.Contexts;

using IntegrationLib;

using SharedLib.Dispatcher;

using System;
using System.Collections.Generic;

namespace ServerService
{
    /// <summary>
    /// A plugin the server creates at start (plugins/*.dll, composed by MEF).
    /// </summary>
    public interface IGizmoServiceHookPlugin
    {
    }

    /// <summary>
    /// A plugin module the server initializes and starts at start.
    /// </summary>
    public interface IGizmoServiceModulePlugin
    {
        void Initialize();

        void Start();
    }

    /// <summary>
    /// Replaces the server's own user login check; a null result leaves the login to the server.
    /// </summary>
    public interface IGizmoServiceAuthenticationPlugin
    {
        AuthResult Authenticate(IDictionary<string, object> authHeaders, IMessageDispatcher dispatcher);

        void PostAuthenticate(AuthResult result, IMessageDispatcher dispatcher);
    }

    /// <summary>
    /// Bills a user session in place of the server; true when it did.
    /// </summary>
    public interface IUserTimeBillingHandler
    {
        bool BillSession(int userId, double spanSeconds, bool isNegativeAllowed, decimal creditLimit,
            int userSessionId, int? hostGroupId, int? userGroupId, int? billProfileId, DateTime currentTime,
            DefaultDbContext cx, ref bool needToSendEvent);
    }

    /// <summary>
    /// Computes user balances in place of the server (true from the pre hook), and sees each result.
    /// </summary>
    public interface IUserBalanceHandler
    {
        bool PreBalanceHandle(int? userId, int? hostGroupId, DefaultDbContext cx, ref Dictionary<int, UserBalance> userBalanceMap);

        void PostBalanceHandle(int? userId, int? hostGroupId, Dictionary<int, UserBalance> userBalanceMap, DefaultDbContext cx);
    }

    /// <summary>
    /// Sees each user profile the server creates.
    /// </summary>
    public interface IUserProfileHook
    {
        void PostUserProfileCreate(UserProfileBase profile);
    }
}
