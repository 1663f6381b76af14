/*
 * Implements the manager-side dispatcher commands for users. They cover listing, create, update
 * and removal, credential and profile changes, session login, logout, guest login, move and
 * reservation, disabling, billing options, login history, notes and attributes. Each op reads
 * positional parameters from index 1 onward, calls one Service method and reports through
 * RaiseCompleted or RaiseCompletedWithParam. Optional trailing parameters are read with
 * TryGetParameterAt and fall back to fixed defaults. Ops wrapped in try/catch turn exceptions into
 * RaiseFailed, while in the rest exceptions leave Execute. Session ops pass
 * UserSessionActionSource.Manager as the action source.
 */
using IntegrationLib;
using System.Linq.Expressions;
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager;

/// <summary>
/// The user listing is the op here that takes an optional filter list and replies through
/// RaiseCompletedWithParam.
/// </summary>
[ProtoSerialize]
sealed class UserGetOp : ManagerOpBase
{
    public UserGetOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        // notify started
        RaiseStarted();

        // get list of users
        IEnumerable<UserMember> users;
        // Both checks must pass to use filters. A null list at index 1 falls back to the
        // parameterless UserGet, the same as when HasOpParametersCount(1) fails.
        if (HasOpParametersCount(1) && GetParameterAt<IList<Filter>>(1) is not null)
        {
            var filters = GetParameterAt<IList<Filter>>(1);
            users = Service.UserGet(filters);
        }
        else
        {
            users = Service.UserGet();
        }

        // notify completed with return parameters
        RaiseCompletedWithParam(users);
    }
}

/// <summary>
/// This op and the plain setters after it have no try/catch. An exception from a parameter read or
/// a service call leaves Execute without passing through RaiseFailed.
/// </summary>
sealed class UserAddOp : ManagerOpBase
{
    public UserAddOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        // notify started
        RaiseStarted();

        // add user
        var param = GetParameterAt<UserMember>(1);
        // param.Id is read after UserCreate returns, so the reply carries whatever Id the
        // UserMember holds at that point.
        Service.UserCreate(param);

        // notify completed
        RaiseCompleted(param.Id);
    }
}

sealed class UserRemoveOp : ManagerOpBase
{
    public UserRemoveOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        // notify started
        RaiseStarted();

        // remove user
        var param = GetParameterAt<int>(1);
        Service.UserRemove(param);

        // notify completed
        RaiseCompleted();
    }
}

/// <summary>
/// Takes the same int user id at parameter 1 as UserRemoveOp but calls UserDelete. UserUnDeleteOp
/// below calls UserUndelete with the same input.
/// </summary>
sealed class UserDeleteOp : ManagerOpBase
{
    public UserDeleteOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        // notify started
        RaiseStarted();

        // delete user
        var param = GetParameterAt<int>(1);
        Service.UserDelete(param);

        // notify completed
        RaiseCompleted();
    }
}

sealed class UserUnDeleteOp : ManagerOpBase
{
    public UserUnDeleteOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        // notify started
        RaiseStarted();

        // undelete user
        var param = GetParameterAt<int>(1);
        Service.UserUndelete(param);

        // notify completed
        RaiseCompleted();
    }
}

/// <summary>
/// Passes the whole UserMember from parameter 1 to UserUpdate and completes with no value, unlike
/// UserAddOp, which replies with the Id.
/// </summary>
sealed class UserUpdateOp : ManagerOpBase
{
    public UserUpdateOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        // notify started
        RaiseStarted();

        // get the param
        var param = GetParameterAt<UserMember>(1);

        // update user
        Service.UserUpdate(param);

        // notify completed
        RaiseCompleted();
    }
}

sealed class UserSetPasswordOp : ManagerOpBase
{
    public UserSetPasswordOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        // notify started
        RaiseStarted();

        // set the user password
        var userId = GetParameterAt<int>(1);
        var password = GetParameterAt<string>(2);
        var andEnable = GetParameterAt<bool>(3);
        // Parameters come in a fixed order: user id, new password, then andEnable. None of them
        // has a default, and all are passed to UserPasswordSet as read.
        Service.UserPasswordSet(userId, password, andEnable);

        // notify completed
        RaiseCompleted();
    }
}

sealed class UserRenameOp : ManagerOpBase
{
    public UserRenameOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        // notify started
        RaiseStarted();

        // rename user username
        var userId = GetParameterAt<int>(1);
        var username = GetParameterAt<string>(2);
        // Rename, email and smart card changes share one layout: an int user id at parameter 1 and
        // a string value at parameter 2.
        Service.UserRename(userId, username);

        // notify completed
        RaiseCompleted();
    }
}

sealed class UserSetEmailOp : ManagerOpBase
{
    public UserSetEmailOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        // notify started
        RaiseStarted();

        // set user email
        var userId = GetParameterAt<int>(1);
        var email = GetParameterAt<string>(2);
        Service.UserEmailSet(userId, email);

        // notify completed
        RaiseCompleted();
    }
}

sealed class UserSetGroupOp : ManagerOpBase
{
    public UserSetGroupOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        // notify started
        RaiseStarted();

        // set user group
        var userId = GetParameterAt<int>(1);
        var userGroupId = GetParameterAt<int>(2);
        Service.UserGroupSet(userId, userGroupId);

        // notify completed
        RaiseCompleted();
    }
}

sealed class UserSetPictureOp : ManagerOpBase
{
    public UserSetPictureOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        // notify started
        RaiseStarted();

        // update user picture
        var userId = GetParameterAt<int>(1);
        var picture = GetParameterAt<byte[]>(2);
        // The picture arrives as a byte array at parameter 2 and is passed on as is.
        // UserGetPictureOp returns it the same way through RaiseCompleted.
        Service.UserPictureSet(userId, picture);

        // notify completed
        RaiseCompleted();
    }
}

sealed class UserSetSmartCardOp : ManagerOpBase
{
    public UserSetSmartCardOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        // notify started
        RaiseStarted();

        // update user smartcard
        var userId = GetParameterAt<int>(1);
        var smartCard = GetParameterAt<string>(2);
        Service.UserSmartCardUIDSet(userId, smartCard);

        // notify completed
        RaiseCompleted();
    }
}

sealed class UserPersonalInfoRequestOp : ManagerOpBase
{
    public UserPersonalInfoRequestOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        try
        {
            // The user id is checked before RaiseStarted. A missing id therefore yields only
            // RaiseInvalidParams, with no started notification.
            if (TryGetParameterAt<int>(1, out var userId))
            {
                // notify started
                RaiseStarted();

                // start personalInfo request
                Service.UserPersonalInfoRequest(userId);

                // notify completed
                RaiseCompleted();
            }
            else
                RaiseInvalidParams("userId");

        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}

sealed class UserGetPictureOp : ManagerOpBase
{
    public UserGetPictureOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        // notify started
        RaiseStarted();

        // get user image
        var userId = GetParameterAt<int>(1);
        var image = Service.UserPictureGet(userId);

        // notify completed
        RaiseCompleted(image);
    }
}

sealed class UserLoginOp : ManagerOpBase
{
    public UserLoginOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        try
        {
            // notify started
            RaiseStarted();

            // get params
            var userId = GetParameterAt<int>(1);
            // User id and host id are required at positions 1 and 2, with no defaults.
            var hostId = GetParameterAt<int>(2);

            // Parameter 3 is an optional nullable card id and stays null when absent.
            int? adCardId = null;
            if (TryGetParameterAt<int?>(3, out var tmp))
            {
                adCardId = tmp;
            }

            // Parameter 4 defaults to true when absent and becomes the last argument to
            // OnUserLogin. For example, the command (user 5, host 2) calls OnUserLogin(5, 2, null,
            // Manager, true).
            bool check = true;
            if (TryGetParameterAt<bool>(4, out var tmp2))
            {
                check = tmp2;
            }

            // Whatever OnUserLogin returns is sent back unchanged through RaiseCompleted.
            var result = Service.OnUserLogin(userId, hostId, adCardId, UserSessionActionSource.Manager, check);

            // notify completed
            RaiseCompleted(result);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}

sealed class UserLogoutOp : ManagerOpBase
{
    public UserLogoutOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        try
        {
            // notify started
            RaiseStarted();

            // get params
            var userId = GetParameterAt<int>(1);
            // updateHost defaults to true, so a command carrying only a user id passes true to
            // OnUserLogout.
            var updateHost = true;
            if (TryGetParameterAt<bool>(2, out var tmpUpdateHost))
            {
                updateHost = tmpUpdateHost;
            }

            // Without parameter 3, flags is default(UserLogoutFlags), the enum's zero value.
            var flags = default(UserLogoutFlags);
            if (TryGetParameterAt<UserLogoutFlags>(3, out var tmp))
            {
                flags = tmp;
            }

            var result = Service.OnUserLogout(userId, UserSessionActionSource.Manager, updateHost, flags);

            // notify completed
            RaiseCompleted(result);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}

sealed class UserGuestLoginOp : ManagerOpBase
{
    public UserGuestLoginOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        try
        {
            // Parameters 2 and 3 are nullable but read with GetParameterAt. Parameters 4 and 5 are
            // read with TryGetParameterAt and fall back to null and false when absent.
            var hostId = GetParameterAt<int>(1);
            var userId = GetParameterAt<int?>(2);
            var duration = GetParameterAt<int?>(3);
            bool? needPrepayment = null;
            if (TryGetParameterAt<bool?>(4, out var tmp))
            {
                needPrepayment = tmp;
            }

            bool updatehost = false;
            if (TryGetParameterAt<bool>(5, out var tmp2))
            {
                updatehost = tmp2;
            }

            // updatehost defaults to false here, while UserLogoutOp's matching flag defaults to
            // true.
            var result = Service.UserGuestLogin(hostId, userId, duration, needPrepayment, UserSessionActionSource.Manager, updatehost);
            RaiseCompleted(result);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}

sealed class UserMoveOp : ManagerOpBase
{
    public UserMoveOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        try
        {
            // srHostId is used only when no user id is given at parameter 3; destHostId is always
            // the target passed to OnUserMove.
            var srHostId = GetParameterAt<int>(1);
            var destHostId = GetParameterAt<int>(2);
            int? userId = null;
            if (TryGetParameterAt<int?>(3, out var tmp))
            {
                userId = tmp;
            }
            var override_ = false;
            if (TryGetParameterAt<bool>(4, out var tmp2))
            {
                override_ = tmp2;
            }

            // Without a user id the first active session of the source host moves.
            var result = Service.OnUserMove(userId ?? Service.UserSessionGetActiveHostSession(srHostId).First().UserId, destHostId);
            RaiseCompleted(result);
        }
        catch (Exception ex)
        {
            // If the source host has no active session and no user id was given, First throws
            // InvalidOperationException. That exception is caught here and reported through
            // RaiseFailed.
            RaiseFailed(ex);
        }
    }
}

[ProtoSerialize]
sealed class UserGuestReserveOp : ManagerOpBase
{
    public UserGuestReserveOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        try
        {
            // All three inputs are optional and nullable. Any one left off reaches GuestReserve as
            // null, so a bare command calls GuestReserve(null, null, null).
            int? userId = null;
            if (TryGetParameterAt<int?>(1, out var tmp))
            {
                userId = tmp;
            }

            int? appId = null;
            if (TryGetParameterAt<int?>(2, out var tmp2))
            {
                appId = tmp2;
            }

            int? hostId = null;
            if (TryGetParameterAt<int?>(3, out var tmp3))
            {
                hostId = tmp3;
            }

            var result = Service.GuestReserve(userId, appId, hostId);

            // notify completed
            RaiseCompleted(result);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}

sealed class UserDisableOp : ManagerOpBase
{
    public UserDisableOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        try
        {
            // notify started
            RaiseStarted();

            // set value
            var userId = GetParameterAt<int>(1);
            var value = GetParameterAt<bool>(2);
            // until stays null when parameter 3 is absent. The user id and the bool at parameter 2
            // are required.
            DateTime? until = null;
            if (TryGetParameterAt<DateTime?>(3, out var tmp))
            {
                until = tmp;
            }
            Service.UserDisable(userId, value, until);

            // notify completed
            RaiseCompleted();
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}

sealed class UserNegativeBalanceEnableOp : ManagerOpBase
{
    public UserNegativeBalanceEnableOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        try
        {
            // notify started
            RaiseStarted();

            // get params
            var userId = GetParameterAt<int>(1);
            // The value is a nullable bool read without a fallback, so null is passed to
            // UserNegativeBalanceEnable as a value of its own, apart from true and false.
            bool? value = GetParameterAt<bool?>(2);
            
            // set value
            Service.UserNegativeBalanceEnable(userId, value);

            // notify completed
            RaiseCompleted();
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}

sealed class UserCredentialsValidOp : ManagerOpBase
{
    public UserCredentialsValidOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        // notify started
        RaiseStarted();

        // RaiseStarted sits outside the try, so an exception there is not turned into RaiseFailed,
        // while everything after it is.
        try
        {
            var isValid = false;
            // The password is always at parameter 2, and the type at parameter 1 picks the
            // overload. An int is taken as a user id, and anything else is read as a username
            // string. For example, (5, pw) checks user 5, while (a username, pw) checks by name.
            var password = GetParameterAt<string>(2);
            if (IsParameterAtEquals<int>(1))
            {
                var userId = GetParameterAt<int>(1);
                isValid = Service.UserCredentialsValid(userId, password);
            }
            else
            {
                // get params
                var username = GetParameterAt<string>(1);
                isValid = Service.UserCredentialsValid(username, password);
            }

            // notify completed
            RaiseCompleted(isValid);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}

sealed class UserBillingOptionSetOp : ManagerOpBase
{
    public UserBillingOptionSetOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        try
        {
            // notify starting
            RaiseStarted();

            // get params
            int userId = GetParameterAt<int>(1);
            // The billing option is nullable, and null is passed on unchanged to
            // UserBillingOptionSet.
            var billingOption = GetParameterAt<BillingOption?>(2);
            Service.UserBillingOptionSet(userId, billingOption);

            // notify completed
            RaiseCompleted();
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}

[ProtoSerialize]
sealed class UserLoginInfoGetOp : ManagerOpBase
{
    public UserLoginInfoGetOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        try
        {
            // notify starting
            RaiseStarted();

            // get filter if any
            int? hostId = null;
            // There are six optional filters in fixed order: host, host group, user, start, end
            // and app. Each one left off stays null and reaches UserLoginSessionInfoGet as null.
            if (TryGetParameterAt<int?>(1, out var tmp1))
            {
                hostId = tmp1;
            }

            int? hostGroupId = null;
            if (TryGetParameterAt<int?>(2, out var tmp2))
            {
                hostGroupId = tmp2;
            }

            int? userId = null;
            if (TryGetParameterAt<int?>(3, out var tmp3))
            {
                userId = tmp3;
            }

            DateTime? start = null;
            if (TryGetParameterAt<DateTime?>(4, out var tmp4))
            {
                start = tmp4;
            }

            DateTime? end = null;
            if (TryGetParameterAt<DateTime?>(5, out var tmp5))
            {
                end = tmp5;
            }

            int? appId = null;
            if (TryGetParameterAt<int?>(6, out var tmp6))
            {
                appId = tmp6;
            }

            // get login session info
            var loginInfo = Service.UserLoginSessionInfoGet(hostId, hostGroupId, userId, start, end, appId);

            // notify completed
            RaiseCompletedWithParam(loginInfo);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}

[ProtoSerialize]
sealed class UserNoteGetOp : ManagerOpBase
{
    public UserNoteGetOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        try
        {
            // notify starting
            RaiseStarted();

            // get the filters
            if (!TryGetParameterAt<IEnumerable<Filter>>(1, out var filters))
            {
                // When no filter list is at parameter 1, Filter.Default takes its place, and
                // UserNoteGet is always called with some filter argument.
                filters = Filter.Default;
            }

            var result = Service.UserNoteGet(filters);

            // notify completed
            RaiseCompletedWithParam(result);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}

/// <summary>
/// UserNoteAdd and UserNoteUpdate both complete with the UserNote they were given, after the
/// service call returns.
/// </summary>
sealed class UserNoteAdd : ManagerOpBase
{
    public UserNoteAdd(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        // notify starting
        RaiseStarted();

        // get params
        var param = GetParameterAt<UserNote>(1);
        Service.UserNoteAdd(param);

        // notify completed
        RaiseCompleted(param);
    }
}

sealed class UserNoteUpdate : ManagerOpBase
{
    public UserNoteUpdate(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        // notify starting
        RaiseStarted();

        // get params
        var param = GetParameterAt<UserNote>(1);
        Service.UserNoteUpdate(param);

        // notify completed
        RaiseCompleted(param);
    }
}

sealed class UserNoteRemove : ManagerOpBase
{
    public UserNoteRemove(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        // notify starting
        RaiseStarted();

        // get params
        var param = GetParameterAt<int>(1);
        // Removal takes only the int note id and completes with no value.
        Service.UserNoteRemove(param);

        // notify completed
        RaiseCompleted();
    }
}

[ProtoSerialize]
sealed class UserAttributeGetOp : ManagerOpBase
{
    public UserAttributeGetOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        try
        {
            // notify started
            RaiseStarted();

            // get the filters
            if (!TryGetParameterAt<IEnumerable<Filter>>(1, out var filters))
            {
                // Same fallback as for notes: Filter.Default is used when parameter 1 holds no
                // filter list.
                filters = Filter.Default;
            }

            var result = Service.UserAttributeGet(filters);

            // notify completed
            RaiseCompletedWithParam(result);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}

sealed class UserAttributeGetValueOp : ManagerOpBase
{
    public UserAttributeGetValueOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        try
        {
            // notify started
            RaiseStarted();

            var userId = GetParameterAt<int>(1);
            string value = null;
            // Parameter 2 may be an int attribute id or a string attribute name, and each picks
            // its own UserAttributeGetValue overload. For example, (7, 3) looks up attribute 3 of
            // user 7. Any other type ends in RaiseInvalidParams and an early return, with no
            // completion.
            if (IsParameterAtEquals<int>(2))
            {
                var id = GetParameterAt<int>(2);
                value = Service.UserAttributeGetValue(userId, id);
            }
            else if (IsParameterAtEquals<string>(2))
            {
                var name = GetParameterAt<string>(2);
                value = Service.UserAttributeGetValue(userId, name);
            }
            else
            {
                RaiseInvalidParams();
                return;
            }

            // notify completed
            RaiseCompleted(value);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}

sealed class UserAttributeSetValueOp : ManagerOpBase
{
    public UserAttributeSetValueOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        try
        {
            // notify started
            RaiseStarted();

            var userId = GetParameterAt<int>(1);
            // The new value is read from parameter 3 before the type of parameter 2 is checked. It
            // is read even when the op ends in RaiseInvalidParams.
            var value = GetParameterAt<string>(3);
            if (IsParameterAtEquals<int>(2))
            {
                var id = GetParameterAt<int>(2);
                Service.UserAttributeSetValue(userId, id, value);
            }
            else if (IsParameterAtEquals<string>(2))
            {
                var name = GetParameterAt<string>(2);
                Service.UserAttributeSetValue(userId, name, value);
            }
            else
            {
                RaiseInvalidParams();
                return;
            }

            // notify completed
            RaiseCompleted();
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}

sealed class UserAttributeRemoveOp : ManagerOpBase
{
    public UserAttributeRemoveOp(IDispatcherCommand cmd) : base(cmd)
    { }

    public override void Execute()
    {
        try
        {
            // notify started
            RaiseStarted();

            var userId = GetParameterAt<int>(1);
            var removed = false;
            // The string case is tested first, and there is no else branch. When parameter 2 is
            // neither type, removed stays false, and the op still completes with false instead of
            // raising invalid params.
            if (IsParameterAtEquals<string>(2))
            {
                var name = GetParameterAt<string>(2);
                removed = Service.UserAttributeRemove(userId, name);
            }
            else if (IsParameterAtEquals<int>(2))
            {
                var id = GetParameterAt<int>(2);
                removed = Service.UserAttributeRemove(userId, id);
            }

            // notify completed
            RaiseCompleted(removed);
        }
        catch (Exception ex)
        {
            RaiseFailed(ex);
        }
    }
}
