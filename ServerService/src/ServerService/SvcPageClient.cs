/*
 * Handles server-side client commands for tokens, password recovery, user agreements, profile and
 * password changes, balance, usage session, reservations, news, feeds, products, payment methods
 * and application listings. Each operation class wraps one dispatcher command: its constructor
 * hands the command to ClientOpBase, and Execute reads typed parameters by position, checks the
 * calling session where needed, calls Service.Current or a resolved repository service, waits
 * synchronously on the async result and replies through RaiseCompletedWithParam or RaiseCompleted.
 * A missing or unreadable parameter ends the call through RaiseInvalidParams before any repository
 * service is resolved, and every Execute body sits inside a catch-all that reports through
 * RaiseFailed. Operations bound to a user take the user id, and for catalogue queries the host
 * group id, from the dispatcher's session and never from the client's parameters.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.FileProviders.Physical;
using Microsoft.OpenApi.Models;
using Serilog;
using Serilog.Events;

namespace ServerService
{
    //{{{{{{{{{{{{{{{{{{{{{{{{{{{ TokenIsValidGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// TokenIsValidGetOp answers whether a token is valid for a given confirmation code and
        /// token type, replying with a boolean.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class TokenIsValidGetOp : ClientOpBase
        {
            /// <summary>
            /// The constructor only forwards the command to ClientOpBase; Execute later reads the
            /// command's parameters through the base class helpers.
            /// </summary>
            public TokenIsValidGetOp(SharedLib.Commands.IDispatcherCommand cmd)
                : base(cmd)
            { }

            /// <summary>
            /// Execute reads three parameters in order, asks TokenService to validate them and
            /// replies with the outcome, or with an invalid-parameter or failure signal.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    string token;
                    // Parameters are read by position starting at 1, in the order token,
                    // confirmation code, token type; the first read that fails names its parameter
                    // in RaiseInvalidParams and stops. This op uses TryGetParameterAt rather than
                    // MessagePackTryReadObject, so the client must send these values in the form
                    // that helper reads.
                    if(!TryGetParameterAt(1, out token))
                    {
                        RaiseInvalidParams("token");
                        return;
                    }

                    string confirmationCode;
                    if(!TryGetParameterAt(2, out confirmationCode))
                    {
                        RaiseInvalidParams("confirmationCode");
                        return;
                    }

                    Gizmo.TokenType tokenType;
                    if(!TryGetParameterAt(3, out tokenType))
                    {
                        RaiseInvalidParams("tokenType");
                        return;
                    }

                    // TokenService is resolved only after all three values have been read, so a
                    // malformed request never reaches it.
                    var tokenService = GetRequiredService<Gizmo.Server.Services.Repositories.TokenService>();
                    // GetAwaiter().GetResult() blocks this thread until validation ends and
                    // rethrows the service's own exception rather than an AggregateException,
                    // which the catch below turns into RaiseFailed.
                    bool result = tokenService.IsValidAsync(token, confirmationCode, tokenType).GetAwaiter().GetResult();
                    // The boolean is the single completion parameter, so a token that fails
                    // validation still completes normally; only an exception produces a failure
                    // reply.
                    RaiseCompletedWithParam(result);

                }catch
                {
                    // This catch takes no exception variable, so RaiseFailed is called without
                    // error detail, unlike the ops further down that call RaiseFailed(ex).
                    RaiseFailed();
                }
            }
        }
    }
}


 // {{{{{{{{{{{{{{{{{{{{{{{{{{ TokenIsValidGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}



namespace ServerService
{
    // {{{{{{{{{{{{{{{{{{{{{{{{{{ UserRecoveryByMobileStartOp }}}}}}}}}}}}}}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// UserRecoveryByMobileStartOp starts password recovery for a username, using the
        /// confirmation code delivery method the client picks.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class UserRecoveryByMobileStartOp : ClientOpBase
        {
            public UserRecoveryByMobileStartOp(SharedLib.Commands.IDispatcherCommand cmd) : base(cmd)
            {

            }

             
            /// <summary>
            /// Execute reads the username and delivery method, hands them to
            /// RecoveryService.PasswordStartByMobileAsync and returns the service's result
            /// unchanged.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    string username;
                    // Both parameters are MessagePack-decoded: username at position 1, delivery
                    // method at position 2; a client that swaps them fails the typed read and gets
                    // an invalid-parameter reply.
                    if(!MessagePackTryReadObject<string>(1, out username))
                    {
                        RaiseInvalidParams("username");
                        return;
                    }

                    Gizmo.ConfirmationCodeDeliveryMethod confirmationCodeDeliveryMethod;
                    if (!MessagePackTryReadObject<Gizmo.ConfirmationCodeDeliveryMethod>(2, out confirmationCodeDeliveryMethod))
                    {
                        RaiseInvalidParams("confirmationCodeDeliveryMethod");
                        return;
                    }

                    // RecoveryService is resolved per call through the base class lookup, and only
                    // after both parameters have decoded.
                    var passwordRecoveryService = GetRequiredService<Gizmo.Server.Services.Repositories.RecoveryService>();
                    // The call blocks until recovery has started; whatever object the service
                    // returns becomes the completion parameter, so the client must understand the
                    // service's result type.
                    var result = passwordRecoveryService.PasswordStartByMobileAsync(username, confirmationCodeDeliveryMethod).
                        GetAwaiter().GetResult();
                        
                    RaiseCompletedWithParam(result);
                }
                catch 
                {
                    // Any exception from decoding, resolution or the recovery call is reported
                    // here with no error detail attached.
                    RaiseFailed();
                }
            }
        }
    }

     //{{{{{{{{{{{{{{{ UserRecoveryByEmailStartOp }}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// UserRecoveryByEmailStartOp is the email counterpart of the mobile op: it reads only a
        /// username, with no delivery method, and calls PasswordStartByEmailAsync.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class UserRecoveryByEmailStartOp : ClientOpBase
        {
            public UserRecoveryByEmailStartOp(SharedLib.Commands.IDispatcherCommand cmd) : base(cmd)
            {

            }

             
            public override void Execute()
            {
                try
                {
                    string username;
                    // The username is the only parameter and sits at position 1; nothing else in
                    // the command is read.
                    if(!MessagePackTryReadObject<string>(1, out username))
                    {
                        RaiseInvalidParams("username");
                        return;
                    }

                    var passwordRecoveryService = GetRequiredService<Gizmo.Server.Services.Repositories.RecoveryService>();
                    // The call blocks until the email recovery start finishes; its result goes
                    // back unchanged as the completion parameter.
                    var result = passwordRecoveryService.PasswordStartByEmailAsync(username).
                        GetAwaiter().GetResult();
                        
                    RaiseCompletedWithParam(result);
                }
                catch 
                {
                    // Failures here, like in the mobile variant, are reported without the
                    // exception.
                    RaiseFailed();
                }
            }
        }
    }
}


namespace ServerService
{
    //{{{{{{{{{{{{{{{{{{{{{{{{{{ UserRecoveryPasswordCompleteOp }}}}}}}}}}}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// UserRecoveryPasswordCompleteOp finishes password recovery by submitting the recovery
        /// token, its confirmation code and the new password.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class UserRecoveryPasswordCompleteOp : ClientOpBase
        {
            public UserRecoveryPasswordCompleteOp(SharedLib.Commands.IDispatcherCommand cmd) : base(cmd)
            {

            }

             
            /// <summary>
            /// Execute reads the three strings, calls RecoveryService.PasswordCompleteAsync and
            /// returns its result as the completion parameter.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    string token;
                    // Position 1 holds the token, 2 the confirmation code and 3 the new password,
                    // all read with TryGetParameterAt like TokenIsValidGetOp, so both ops expect
                    // the same encoding for token and code.
                    if(!TryGetParameterAt(1, out token))
                    {
                        RaiseInvalidParams("token");
                        return;
                    }
                    
                    string confirmationCode;
                    if(!TryGetParameterAt(2, out confirmationCode))
                    {
                        RaiseInvalidParams("confirmationCode");
                        return;
                    }


                    string password;
                    if(!TryGetParameterAt(3, out password))
                    {
                        RaiseInvalidParams("password");
                        return;
                    }
                    
                    // The recovery service is resolved only once all three values are present.
                    var passwordRecoveryService = GetRequiredService<Gizmo.Server.Services.Repositories.RecoveryService>();
                    // The new password is passed straight to the service; this op applies no
                    // length or content check of its own, so any such rule must come from
                    // PasswordCompleteAsync.
                    var result = passwordRecoveryService.PasswordCompleteAsync(token, confirmationCode, password).
                        GetAwaiter().GetResult();
                    
                    RaiseCompletedWithParam(result);

                }catch
                {
                    // A thrown exception, including one from an unregistered RecoveryService, ends
                    // here without detail.
                    RaiseFailed();
                }
            }
        }
    }
}



namespace ServerService
{
    //{{{{{{{{{{{{{{{{{{{{{{{{{{ UserAgreementAcceptOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// UserAgreementAcceptOp records that the session's user accepts the user agreement whose
        /// id the client sends.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class UserAgreementAcceptOp : ClientOpBase
        {
            public UserAgreementAcceptOp(SharedLib.Commands.IDispatcherCommand cmd)
                : base(cmd)
            { }

            /// <summary>
            /// Execute reads the agreement id, resolves the user from the session and calls
            /// AcceptUserAgreementForUserAsync on Service.Current.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    int userAgreementId;
                    // The agreement id comes from the client at position 1, but the user id never
                    // does, so a client can only accept on behalf of the user signed in on its own
                    // connection.
                    if (!MessagePackTryReadObject<int>(1, out userAgreementId))
                    {
                        RaiseInvalidParams("userAgreementId");
                        return;
                    }
                    int userId;
                    // TryGetCurrentSessionUserId looks the user up from this op's Dispatcher; when
                    // it fails, ThrowAccessDenied is called, and if that raises an exception the
                    // catch below reports it through RaiseFailed.
                    if(!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out userId))
                    {
                        ThrowAccessDenied();
                    }

                    // This op calls Service.Current directly instead of resolving a repository
                    // service, and blocks on the returned task.
                    var result = Service.Current.AcceptUserAgreementForUserAsync(userAgreementId, userId)
                        .GetAwaiter().GetResult();
                    // The accept result is returned unchanged as the completion parameter.
                    RaiseCompletedWithParam(result);
                }
                catch
                {
                    // Access denial and service errors alike reach the client only as a bare
                    // failure.
                    RaiseFailed();
                }
            }
        }
    }
}


// {{{{{{{{{{{{{{{{{{{{{{{{{{{{{{{ UserAgreementAcceptOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}



namespace ServerService
{
    //{{{{{{{{{{{{{{{{{{{{{{{{{{{{ UserAgreementRejectOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// UserAgreementRejectOp mirrors the accept op, calling RejectUserAgreementForUserAsync for
        /// the session's user and the agreement id the client sends.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class UserAgreementRejectOp : ClientOpBase
        {
            public UserAgreementRejectOp(SharedLib.Commands.IDispatcherCommand cmd)
                : base(cmd)
            { }

            /// <summary>
            /// Execute reads the agreement id first and the session user second, the same order as
            /// the accept op.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    int userAgreementId;
                    // A missing or non-integer value at position 1 yields an invalid-parameter
                    // reply naming userAgreementId.
                    if (!MessagePackTryReadObject<int>(1, out userAgreementId))
                    {
                        RaiseInvalidParams("userAgreementId");
                        return;
                    }

                    int userId;
                    // The rejecting user is always the one tied to this dispatcher's session.
                    if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out userId))
                    {
                        ThrowAccessDenied();
                    }

                    // The rejection blocks until done; its result is passed back as is.
                    var result = Service.Current.RejectUserAgreementForUserAsync(userAgreementId, userId)
                        .GetAwaiter().GetResult();
                    RaiseCompletedWithParam(result);
                }
                catch
                {
                    // Failures are reported without the exception, as in the accept op.
                    RaiseFailed();
                }
            }
        }
    }
}


 // {{{{{{{{{{{{{{{{{{{{{{{{{{{{{{{ UserAgreementRejectOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}



namespace ServerService
{
    //{{{{{{{{{{{{{{{{{{{{{{{{{{{{{{{ UserProfileGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// UserProfileGetOp returns the session user's profile as a UserProfileModel built from the
        /// stored user record.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class UserProfileGetOp : ClientOpBase
        {
            public UserProfileGetOp(SharedLib.Commands.IDispatcherCommand cmd)
                : base(cmd)
            { }

            /// <summary>
            /// Execute needs no parameters: it resolves the user id from the session, loads the
            /// user and copies selected fields into the reply model.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    int userId;
                    // Without a session user the op goes to ThrowAccessDenied; there is no way to
                    // ask for another user's profile.
                    if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out userId))
                    {
                        ThrowAccessDenied();
                    }
                    // If the lookup yields null, the property reads below throw and the catch
                    // reports the error through RaiseFailed(ex).
                    var user = Service.Current.GetUserByIdAsync(userId).GetAwaiter().GetResult();
                    // Exactly thirteen fields are copied, from Username to Id; any other property
                    // on the stored user is not sent, so exposing a new field means adding it
                    // here.
                    var profile = new Gizmo.Web.Api.Models.UserProfileModel
                    {
                        Username = user.Username,
                        Email = user.Email,
                        FirstName = user.FirstName,
                        LastName = user.LastName,
                        BirthDate = user.BirthDate,
                        Address = user.Address,
                        City = user.City,
                        Country = user.Country,
                        PostCode = user.PostCode,
                        Phone = user.Phone,
                        MobilePhone = user.MobilePhone,
                        Sex = user.Sex,
                        Id = user.Id,
                    };
                    // The built profile model is the single completion parameter.
                    RaiseCompletedWithParam(profile);
                }
                catch(Exception ex)
                {
                    // Unlike the recovery ops, the exception is passed on to RaiseFailed.
                    RaiseFailed(ex);
                }
            }
        }
    }
}


 // {{{{{{{{{{{{{{{{{{{{{{{{{{{{{{{ UserProfileGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{{{{{{{{{ UserProfileUpdateOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{{{{{{{{{{ UserProfileUpdateOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}






namespace ServerService
{
    //{{{{{{{{{{{{{{{{{{{{{{{{{{ UserProfileUpdateOp }}}}}}}}}}}}}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// UserProfileUpdateOp writes a client-supplied profile update onto the session user and
        /// saves it.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class UserProfileUpdateOp : ClientOpBase
        {
            public UserProfileUpdateOp(SharedLib.Commands.IDispatcherCommand cmd)
                : base(cmd)
            { }

            /// <summary>
            /// Execute decodes the update, signals start, copies five fields onto the session
            /// user's entity, saves it and replies with an empty UpdateResult.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    Gizmo.Web.Api.Models.UserProfileModelUpdate userProfile;
                    // The whole update is one MessagePack object at position 1; if it does not
                    // decode, nothing is started or changed.
                    if (!MessagePackTryReadObject<Gizmo.Web.Api.Models.UserProfileModelUpdate>(1, out userProfile))
                    {
                        RaiseInvalidParams("userProfile");
                        return;
                    }

                    // RaiseStarted is sent only after the parameter decodes, so invalid input
                    // never reports a start.
                    RaiseStarted();
                    Gizmo.DAL.Entities.UserMember user;
                    // The entity comes from the session. When no session user is found the copy
                    // and save are skipped, yet the op still completes with the same UpdateResult
                    // as a saved update.
                    if (Service.Current.TryGetCurrentSessionUser(Dispatcher, out user))
                    {
                        // Only first name, last name, birth date, sex and country are taken from
                        // the update; email, phone, address and the other stored fields keep their
                        // current values.
                        user.FirstName = userProfile.FirstName;
                        user.LastName = userProfile.LastName;
                        // DateTime.MinValue stands for no birth date: a client leaving the field
                        // at default(DateTime) stores null, while any other date is stored as
                        // sent.
                        user.BirthDate = userProfile.BirthDate == DateTime.MinValue ? null : userProfile.BirthDate;
                        user.Sex = userProfile.Sex;
                        user.Country = userProfile.Country;
                        // UserUpdate receives the entity modified above, so the field assignments
                        // must come before this call to be saved.
                        Service.Current.UserUpdate(user);
                    }
                    // The reply carries a new UpdateResult with no data set here; a failed save
                    // reaches the client only if UserUpdate throws.
                    RaiseCompletedWithParam(new Gizmo.Web.Api.Models.UpdateResult());
                }
                catch (Exception ex)
                {
                    // Decoding errors after the read, lookup errors and save errors are all
                    // reported with their exception.
                    RaiseFailed(ex);
                }
            }
        }
    }
}


 // {{{{{{{{{{{{{{{{{{{{{{{{{{{{{ UserProfileUpdateOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{{{{{ UserPasswordUpdateOp }}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{{{{{{ UserPasswordUpdateOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}






namespace ServerService
{
    //{{{{{{{{{{{{{{{{{{{{{{{{{{{ UserPasswordUpdateOp }}}}}}}}}}}}}}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// UserPasswordUpdateOp changes the session user's password after the current password is
        /// supplied.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class UserPasswordUpdateOp : ClientOpBase
        {
            public UserPasswordUpdateOp(SharedLib.Commands.IDispatcherCommand cmd)
                : base(cmd)
            { }

            /// <summary>
            /// Execute reads both passwords from one array, signals start, resolves the session
            /// user and calls UserPasswordChange.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    string[] parameters;
                    // Both passwords arrive as a single string array at position 1: index 0 is the
                    // current password and index 1 the new one.
                    if(!MessagePackTryReadObject<string[]>(1, out parameters))
                    {
                        RaiseInvalidParams("parameters");
                        return;
                    }
                    // An array with fewer than two entries makes this indexing throw
                    // IndexOutOfRangeException, which is reported through RaiseFailed(ex) rather
                    // than RaiseInvalidParams; extra entries are ignored.
                    var currentPassword = parameters[0];
                    var newPassword = parameters[1];

                    // Here RaiseStarted comes before the session check, so a client without a
                    // session sees a start followed by the access-denied path.
                    RaiseStarted();
                    int userId;
                    if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out userId))
                    {
                        ThrowAccessDenied();
                    }
                    // The user id comes from the session, while both passwords come from the
                    // client; any check of the current password must happen inside
                    // UserPasswordChange.
                    Service.Current.UserPasswordChange(userId, currentPassword, newPassword);
                    
                    // UserPasswordChange's outcome is not read here, so the reply is the same
                    // UpdateResult unless the change throws.
                    RaiseCompletedWithParam(new Gizmo.Web.Api.Models.UpdateResult());
                }
                catch (Exception ex)
                {
                    // A rejected change shows up here only if UserPasswordChange signals it by
                    // throwing.
                    RaiseFailed(ex);
                }
            }
        }
    }
}


 // {{{{{{{{{{{{{{{{{{{{{{{{{{{{{ UserPasswordUpdateOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{ UserBalanceModelGetOp }}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{ UserBalanceModelGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}



namespace ServerService
{
    //{{{{{{{{{{{{{{{{{{{{{{{{{{ UserBalanceModelGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// UserBalanceModelGetOp returns the session user's balance figures as a UserBalanceModel.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class UserBalanceModelGetOp : ClientOpBase
        {
            public UserBalanceModelGetOp(SharedLib.Commands.IDispatcherCommand cmd)
                : base(cmd)
            { }

            /// <summary>
            /// Execute takes no parameters: it resolves the session user, reads the balance
            /// synchronously and maps it field by field.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    int userId;
                    // The balance is always that of the user on this connection.
                    if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out userId))
                    {
                        ThrowAccessDenied();
                    }
                    // UserBalanceGet is a synchronous call, so no task is awaited here, unlike
                    // most ops in this file.
                    var userBalance = Service.Current.UserBalanceGet(userId);
                    // Nine values are copied; the source field OnUncommitedUsage feeds
                    // OnUninvoicedUsage, so renaming either side means keeping this pairing.
                    var userBalanceModel = new Gizmo.Web.Api.Models.UserBalanceModel()
                    {
                        AvailableCreditedTime = userBalance.AvailableCreditedTime,
                        AvailableTime = userBalance.AvailableTime,
                        Deposits = userBalance.Deposits,
                        OnInvoicedUsage = userBalance.OnInvoicedUsage,
                        OnInvoices = userBalance.OnInvoices,
                        OnUninvoicedUsage = userBalance.OnUncommitedUsage,
                        Points = userBalance.Points,
                        TimeFixed = userBalance.TimeFixed,
                        TimeProduct = userBalance.TimeProduct,
                    };
                    // The mapped model is the single completion parameter.
                    RaiseCompletedWithParam(userBalanceModel);
                }
                catch (Exception ex)
                {
                    // Errors from the balance lookup or mapping are reported with their exception.
                    RaiseFailed(ex);
                }
            }
        }
    }
}


 // {{{{{{{{{{{{{{{{{{{{{{{{{{{{ UserBalanceModelGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{ UserAgreementsPendingGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{{{ UserAgreementsPendingGetOp }}}}}}}}}}}}}}}}}}}}}}}}}



namespace ServerService
{
    //{{{{{{{{{{{{{{{{{{{{{{{{{{ UserAgreementsPendingGetOp }}}}}}}}}}}}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// UserAgreementsPendingGetOp lists user agreements still awaiting a response from the
        /// session user, narrowed by a client filter.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class UserAgreementsPendingGetOp : ClientOpBase
        {
            public UserAgreementsPendingGetOp(SharedLib.Commands.IDispatcherCommand cmd)
                : base(cmd)
            { }

            /// <summary>
            /// Execute resolves the session user, decodes the filter, queries UserAgreementsService
            /// and returns its result.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    int userId;
                    // Unlike the accept and reject ops, this op checks the session before reading
                    // its parameter.
                    if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out userId))
                    {
                        ThrowAccessDenied();
                    }
                    Gizmo.Web.Api.Models.UserAgreementsFilter filter;
                    // The filter type is inferred from the out variable; a failed decode is
                    // reported under the name filters.
                    if(!MessagePackTryReadObject(1, out filter))
                    {
                        RaiseInvalidParams("filters");
                        return;
                    }
                    // The agreements service is resolved only after the session and filter checks.
                    var userAgreements = GetRequiredService<Gizmo.Server.Services.Repositories.UserAgreementsService>();
                    // The user id from the session and the client filter are both passed on; the
                    // query result goes back unchanged.
                    var result = userAgreements.GetPendingUserAgreementsForUser(userId, filter)
                        .GetAwaiter().GetResult();
                    RaiseCompletedWithParam(result);
                }
                catch
                {
                    // This catch passes no exception, so query errors reach the client without
                    // detail.
                    RaiseFailed();
                }
            }
        }
    }
}


 // {{{{{{{{{{{ UserAgreementsPendingGetOp }}}}}}}}}}}

 // {{{{{{{{{{{{{{{{ UserUsageSessionGetOp }}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{ UserUsageSessionGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{ UserUsageSessionGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}



namespace ServerService
{
    //{{{{{{{{{{{{{{{{{{{{{{{{{{ UserUsageSessionGetOp }}}}}}}}}}}}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// UserUsageSessionGetOp returns the session user's active usage session, or an empty
        /// completion when there is none.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class UserUsageSessionGetOp : ClientOpBase
        {
            public UserUsageSessionGetOp(SharedLib.Commands.IDispatcherCommand cmd)
                : base(cmd)
            { }

            /// <summary>
            /// Execute resolves the session user, asks for the active usage session info and maps
            /// four fields into a UserUsageSessionModel.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    int userId;
                    // The usage session looked up is always the session user's own.
                    if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out userId))
                    {
                        ThrowAccessDenied();
                    }
                    var usageSession = Service.Current.UsageSessionActiveInfoGet(userId);
                    // A null result is not an error: the op completes with no parameter, so the
                    // client must treat a completion without payload as no active session.
                    if(usageSession == null)
                    {
                        // No active usagesession
                        RaiseCompleted();
                        return;
                    }
                    // UsageSessionId, UserId, TimePorduct and CurrentUsageType are copied;
                    // TimePorduct is spelled that way on both the source and the model.
                    var userBalanceModel = new Gizmo.Web.Api.Models.UserUsageSessionModel()
                    {
                        UsageSessionId = usageSession.UsageSessionId,
                        UserId = usageSession.UserId,
                        TimePorduct = usageSession.TimePorduct,
                        CurrentUsageType = usageSession.CurrentUsageType,
                    };
                    // Only an active session produces a payload.
                    RaiseCompletedWithParam(userBalanceModel);
                }
                catch (Exception ex)
                {
                    // Lookup or mapping errors are reported with their exception.
                    RaiseFailed(ex);
                }
            }
        }
    }
}


 // {{{{{{{{{{{{{{{{{{{{{{{{{{{{{ UserUsageSessionGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{ ClientReservationGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{ ClientReservationGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{{ ClientReservationGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}





namespace ServerService
{
    //{{{{{{{{{{{{{{{{{{{{{{{{{{{ ClientReservationGetOp }}}}}}}}}}}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// ClientReservationGetOp returns reservation and login-block data for the host computer
        /// this connection belongs to, with no user check.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class ClientReservationGetOp : ClientOpBase
        {
            public ClientReservationGetOp(SharedLib.Commands.IDispatcherCommand cmd)
                : base(cmd)
            { }

            /// <summary>
            /// Execute finds the host computer from the dispatcher, loads its reservation data and
            /// maps six fields into a ClientReservationModel.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    Gizmo.DAL.Entities.HostComputer hostComputer;
                    // A connection with no matching host computer gets a plain completion with no
                    // parameter rather than a failure.
                    if(!Service.Current.HostComputerTryGet(Dispatcher, out hostComputer))
                    {
                        RaiseCompleted();
                        return;
                    }
                    // ConfigureAwait(false) keeps the task's continuation off any captured context
                    // while this thread blocks on the result.
                    var reservationData = Service.Current.ClientReservationDataGetAsync(hostComputer.Id).
                        ConfigureAwait(false).GetAwaiter().GetResult();

                    // The next reservation id and time, and the login block and unblock flags with
                    // their times, are copied as stored.
                    var reservationModel = new Gizmo.Web.Api.Models.ClientReservationModel()
                    {
                        NextReservationId = reservationData.NextReservationId,
                        NextReservationTime = reservationData.NextReservationTime,
                        EnableLoginBlock = reservationData.EnableLoginBlock,
                        LoginBlockTime = reservationData.LoginBlockTime,
                        EnableLoginUnblock = reservationData.EnableLoginUnblock,
                        LoginUnblockTime = reservationData.LoginUnblockTime,
                    };
                    // The mapped reservation model is the single completion parameter.
                    RaiseCompletedWithParam(reservationModel);
                }
                catch (Exception ex)
                {
                    // Data access or mapping errors are reported with their exception.
                    RaiseFailed(ex);
                }
            }
        }
    }
}



 // {{{{{{{{{{{{{{{{{{{{{{{{{{{ ClientReservationGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{{{{{{{ NewsListGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{{{{{{{{ NewsListGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{{{{{{{{{{ NewsListGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}



namespace ServerService
{
    //{{{{{{{{{{{{{{{{{{{{{{{{{{{{{{ NewsListGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// NewsListGetOp returns news items chosen by a client-supplied NewsFilter, with no session
        /// check.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class NewsListGetOp : ClientOpBase
        {
            public NewsListGetOp(SharedLib.Commands.IDispatcherCommand cmd)
                : base(cmd)
            { }

            /// <summary>
            /// Execute decodes the filter, resolves NewsService and returns the list the service
            /// produces.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    Gizmo.Web.Api.Models.NewsFilter newsFilter;
                    // A failed decode of the filter at position 1 is reported under the name
                    // filters.
                    if(!MessagePackTryReadObject<Gizmo.Web.Api.Models.NewsFilter>(1, out newsFilter))
                    {
                        RaiseInvalidParams("filters");
                        return;
                    }

                    // This op resolves NewsService from Service.Current.ServiceProvider instead of
                    // the base class helper; GetRequiredService throws InvalidOperationException
                    // when the type is not registered, which lands in the catch below.
                    var newsService = Service.Current.ServiceProvider.GetRequiredService<Gizmo.Server.Services.Repositories.NewsService>();
                    // The call blocks until the news query completes; its result is returned
                    // unchanged.
                    var result = newsService.GetNewsAsync(newsFilter).GetAwaiter().GetResult();
                    RaiseCompletedWithParam(result);
                }
                catch (Exception ex)
                {
                    // Resolution and query errors are reported with their exception.
                    RaiseFailed(ex);
                }
            }
        }
    }
}


 // {{{{{{{{{{{{{{{{{{{{{{{{{{{{ NewsListGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{ NewsGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{{{ NewsGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{{{{{{{ NewsGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}



namespace ServerService
{
    //{{{{{{{{{{{{{{{{{{{{{{ NewsGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// NewsGetOp returns a single news item by id, again without a session check.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class NewsGetOp : ClientOpBase
        {
            public NewsGetOp(SharedLib.Commands.IDispatcherCommand cmd)
                : base(cmd)
            { }

            /// <summary>
            /// Execute decodes the id, resolves NewsService the same way as NewsListGetOp and
            /// returns the lookup result.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    int id;
                    // The id at position 1 must decode as an int; anything else yields an
                    // invalid-parameter reply naming id.
                    if(!MessagePackTryReadObject<int>(1, out id))
                    {
                        RaiseInvalidParams("id");
                        return;
                    }

                    var newsService = Service.Current.ServiceProvider.GetRequiredService<Gizmo.Server.Services.Repositories.NewsService>();
                    // Whatever GetNewsByIdAsync returns for this id is sent back as is; this op
                    // adds no not-found handling of its own.
                    var news = newsService.GetNewsByIdAsync(id).GetAwaiter().GetResult();
                    RaiseCompletedWithParam(news);
                }
                catch (Exception ex)
                {
                    // Lookup errors are reported with their exception.
                    RaiseFailed(ex);
                }
            }
        }
    }
}


 // {{{{{{{{{{{{{{{{{{{{{{{{{{{{{{ NewsGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{{{{{{{{ FeedsGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{{{{{ FeedsGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{{{{{{ FeedsGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}






namespace ServerService
{
    //{{{{{{{{{{{{{{{{{{{{{{{{{{{{{ FeedsGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// FeedsGetOp returns feed entries chosen by a client FeedsFilter, with no session check.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class FeedsGetOp : ClientOpBase
        {
            public FeedsGetOp(SharedLib.Commands.IDispatcherCommand cmd)
                : base(cmd)
            { }

            /// <summary>
            /// Execute decodes the filter, resolves FeedsService through
            /// Service.Current.ServiceProvider and returns its result.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    Gizmo.Web.Api.Models.FeedsFilter filter;
                    // The filter at position 1 is required; a failed decode is reported as
                    // filters.
                    if(!MessagePackTryReadObject<Gizmo.Web.Api.Models.FeedsFilter>(1, out filter))
                    {
                        RaiseInvalidParams("filters");
                        return;
                    }
                    var feedsService = Service.Current.ServiceProvider.
                        GetRequiredService<Gizmo.Server.Services.Repositories.FeedsService>();
                    // The call blocks until the feeds query completes; the result becomes the
                    // completion parameter.
                    var feeds = feedsService.GetFeedsAsync(filter).GetAwaiter().GetResult();
                    RaiseCompletedWithParam(feeds);
                }
                catch (Exception ex)
                {
                    // Errors from resolution or the query are reported with their exception.
                    RaiseFailed(ex);
                }
            }
        }
    }
}


 // {{{{{{{{{{{{{{{{{{{{{{{{{{{ FeedsGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{ UserProductGroupsGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{{ UserProductGroupsGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}


namespace ServerService
{
    //{{{{{{{{{{{{{{{{{{{{{{{{{ UserProductGroupsGetOp }}}}}}}}}}}}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// UserProductGroupsGetOp lists product groups visible to the session user on the session's
        /// host group, narrowed by a client filter.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class UserProductGroupsGetOp : ClientOpBase
        {
            public UserProductGroupsGetOp(SharedLib.Commands.IDispatcherCommand cmd)
                : base(cmd)
            { }

            /// <summary>
            /// Execute resolves the user id and host group id from the session, decodes the filter,
            /// queries UserProductGroupsService and returns the groups.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    int userId;
                    // Both session checks run before the filter is read, so an unauthenticated
                    // caller never reaches parameter decoding.
                    if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out userId))
                    {
                        ThrowAccessDenied();
                    }
                    int? hostGroupId;
                    // The host group id is nullable, so a successful lookup can still pass null on
                    // to the service.
                    if (!Service.Current.TryGetCurrentSessionHostGroupId(Dispatcher, out hostGroupId))
                    {
                        ThrowAccessDenied();
                    }
                    Gizmo.Web.Api.Models.UserProductGroupsFilter filters;
                    // A failed filter decode at position 1 yields an invalid-parameter reply named
                    // filters.
                    if (!MessagePackTryReadObject<Gizmo.Web.Api.Models.UserProductGroupsFilter>(1, out filters))
                    {
                        RaiseInvalidParams("filters");
                        return;
                    }
                    var groupsService = GetRequiredService<Gizmo.Server.Services.Repositories.UserProductGroupsService>();
                    // User id, host group id and filter are passed together, so what is listed
                    // depends on both the user and the host group the connection belongs to.
                    var groups = groupsService.GetUserProductGroupsAsync(userId, hostGroupId, filters).GetAwaiter().GetResult();
                    RaiseCompletedWithParam(groups);
                }
                catch (Exception ex)
                {
                    // Query errors are reported with their exception.
                    RaiseFailed(ex);
                }
            }
        }
    }
}

 // {{{{{{{{{{{{{{{{{{{{{{{{{{{{ UserProductGroupsGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{{ UserProductGroupGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{ UserProductGroupGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}


namespace ServerService
{
    //{{{{{{{{{{{{{{{{{{{{{{ UserProductGroupGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// UserProductGroupGetOp returns one product group by id, scoped to the session user and
        /// host group like the list op.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class UserProductGroupGetOp : ClientOpBase
        {
            public UserProductGroupGetOp(SharedLib.Commands.IDispatcherCommand cmd)
                : base(cmd)
            { }

            /// <summary>
            /// Execute follows the list op's order: user id, host group id, then the group id
            /// parameter, then the service call.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    int userId;
                    // The user id comes only from the session.
                    if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out userId))
                    {
                        ThrowAccessDenied();
                    }
                    int? hostGroupId;
                    // A nullable host group id from a successful lookup is passed on unchanged.
                    if (!Service.Current.TryGetCurrentSessionHostGroupId(Dispatcher, out hostGroupId))
                    {
                        ThrowAccessDenied();
                    }
                    int id;
                    // The group id at position 1 must decode as an int.
                    if(!MessagePackTryReadObject<int>(1, out id))
                    {
                        RaiseInvalidParams("id");
                        return;
                    }
                    var groupsService = GetRequiredService<Gizmo.Server.Services.Repositories.UserProductGroupsService>();
                    // The service receives the session scope along with the id, so the same id can
                    // give different results for different users or host groups.
                    var group = groupsService.GetUserProductGroupByIdAsync(userId, hostGroupId, id).GetAwaiter().GetResult();
                    RaiseCompletedWithParam(group);
                }
                catch (Exception ex)
                {
                    // Lookup errors are reported with their exception.
                    RaiseFailed(ex);
                }
            }
        }
    }
}


 // {{{{{{{{{{{ UserProductGroupGetOp }}}}}}}}}}}

 // {{{{{{{{{{ UserProductGroupGetOp }}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{ UserProductsGetOp }}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{{{{ UserProductsGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{ UserProductsGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}}


namespace ServerService
{
    //{{{{{{{{{{{{{{{{{{{{{{{{{{{{ UserProductsGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// UserProductsGetOp lists products for the session user and host group, narrowed by a
        /// client filter.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class UserProductsGetOp : ClientOpBase
        {
            public UserProductsGetOp(SharedLib.Commands.IDispatcherCommand cmd)
                : base(cmd)
            { }

            /// <summary>
            /// Execute checks the session user and host group, decodes the filter and returns
            /// UserProductsService's result.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    int userId;
                    // The session user check comes first; the op never reads a user id from the
                    // client.
                    if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out userId))
                    {
                        ThrowAccessDenied();
                    }
                    int? hostGroupId;
                    // The host group id may be null even when this lookup succeeds.
                    if (!Service.Current.TryGetCurrentSessionHostGroupId(Dispatcher, out hostGroupId))
                    {
                        ThrowAccessDenied();
                    }
                    Gizmo.Web.Api.Models.UserProductsFilter filters;
                    // The products filter at position 1 is required; failure is reported under
                    // filters.
                    if (!MessagePackTryReadObject<Gizmo.Web.Api.Models.UserProductsFilter>(1, out filters))
                    {
                        RaiseInvalidParams("filters");
                        return;
                    }
                    var productsService = GetRequiredService<Gizmo.Server.Services.Repositories.UserProductsService>();
                    // The query blocks until done; the product list is returned unchanged.
                    var products = productsService.GetUserProductsAsync(userId, hostGroupId, filters).GetAwaiter().GetResult();
                    RaiseCompletedWithParam(products);
                }
                catch (Exception ex)
                {
                    // Query errors are reported with their exception.
                    RaiseFailed(ex);
                }
            }
        }
    }
}

 // {{{{{{{{{{{{{{{{{{{{{{{{ UserProductGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{ UserProductGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{{ UserProductGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}


namespace ServerService
{
    //{{{{{{{{{{{{{{{{{{{{{{ UserProductGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// UserProductGetOp returns a single product by id, scoped to the session user and host
        /// group.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class UserProductGetOp : ClientOpBase
        {
            public UserProductGetOp(SharedLib.Commands.IDispatcherCommand cmd)
                : base(cmd)
            { }

            /// <summary>
            /// Execute reads the session scope, then the product id, then queries
            /// UserProductsService.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    int userId;
                    // The session user is resolved before anything from the client is decoded.
                    if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out userId))
                    {
                        ThrowAccessDenied();
                    }
                    int? hostGroupId;
                    // A nullable host group id is forwarded unchanged.
                    if (!Service.Current.TryGetCurrentSessionHostGroupId(Dispatcher, out hostGroupId))
                    {
                        ThrowAccessDenied();
                    }
                    int id;
                    // The product id at position 1 must decode as an int, or the op replies with
                    // an invalid-parameter signal naming id.
                    if(!MessagePackTryReadObject<int>(1, out id))
                    {
                        RaiseInvalidParams("id");
                        return;
                    }
                    var productsService = GetRequiredService<Gizmo.Server.Services.Repositories.UserProductsService>();
                    // The lookup result is sent back as is, whatever the service returns for an
                    // unknown id.
                    var products = productsService.GetUserProductByIdAsync(userId, hostGroupId, id).GetAwaiter().GetResult();
                    RaiseCompletedWithParam(products);
                }
                catch (Exception ex)
                {
                    // Lookup errors are reported with their exception.
                    RaiseFailed(ex);
                }
            }
        }
    }
}





 // {{{{{{{{{{{{{{{{{{{{{{{{{{ UserPaymentMethodsGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{{ UserPaymentMethodsGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{ UserPaymentMethodsGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}




namespace ServerService
{
    //{{{{{{{{{{{{{{{{{{{{{{{ UserPaymentMethodsGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// UserPaymentMethodsGetOp lists payment methods available to the session user on the
        /// session's host group, narrowed by a client filter.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class UserPaymentMethodsGetOp : ClientOpBase
        {
            public UserPaymentMethodsGetOp(SharedLib.Commands.IDispatcherCommand cmd)
                : base(cmd)
            { }

            /// <summary>
            /// Execute follows the same session-then-filter order as the product list op and
            /// returns UserPaymentMethodsService's result.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    int userId;
                    // The user id always comes from the session.
                    if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out userId))
                    {
                        ThrowAccessDenied();
                    }
                    int? hostGroupId;
                    // The host group id from the session may be null and is passed on as is.
                    if (!Service.Current.TryGetCurrentSessionHostGroupId(Dispatcher, out hostGroupId))
                    {
                        ThrowAccessDenied();
                    }
                    Gizmo.Web.Api.Models.UserPaymentMethodsFilter filters;
                    // The filter at position 1 must decode as a UserPaymentMethodsFilter; failure
                    // is reported under filters.
                    if (!MessagePackTryReadObject<Gizmo.Web.Api.Models.UserPaymentMethodsFilter>(1, out filters))
                    {
                        RaiseInvalidParams("filters");
                        return;
                    }
                    var paymentMethodsService = GetRequiredService<Gizmo.Server.Services.Repositories.UserPaymentMethodsService>();
                    // The call blocks until the payment methods are loaded; the result goes back
                    // unchanged.
                    var paymentMethods = paymentMethodsService.GetUserPaymentMethodsAsync(userId, hostGroupId, filters).GetAwaiter().GetResult();
                    RaiseCompletedWithParam(paymentMethods);
                }
                catch (Exception ex)
                {
                    // Query errors are reported with their exception.
                    RaiseFailed(ex);
                }
            }
        }
    }
}


 // {{{{{{{{{{{{{{{{{{{{{{{{ UserPaymentMethodGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{{{ UserPaymentMethodGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{ UserPaymentMethodGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}


namespace ServerService
{
    //{{{{{{{{{{{{{{{{{{{{{ UserPaymentMethodGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// UserPaymentMethodGetOp returns one payment method by id within the session user's and
        /// host group's scope.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class UserPaymentMethodGetOp : ClientOpBase
        {
            public UserPaymentMethodGetOp(SharedLib.Commands.IDispatcherCommand cmd)
                : base(cmd)
            { }

            /// <summary>
            /// Execute checks the session scope, decodes the id and calls
            /// GetUserPaymentMethodByIdAsync.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    int userId;
                    // Without a session user the op takes the access-denied path before reading
                    // the id.
                    if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out userId))
                    {
                        ThrowAccessDenied();
                    }
                    int? hostGroupId;
                    // The nullable host group id is forwarded unchanged.
                    if (!Service.Current.TryGetCurrentSessionHostGroupId(Dispatcher, out hostGroupId))
                    {
                        ThrowAccessDenied();
                    }
                    int id;
                    // The payment method id at position 1 must decode as an int.
                    if(!MessagePackTryReadObject<int>(1, out id))
                    {
                        RaiseInvalidParams("id");
                        return;
                    }
                    var paymentMethodsService = GetRequiredService<Gizmo.Server.Services.Repositories.UserPaymentMethodsService>();
                    // The session scope is passed with the id, so the result depends on the
                    // caller's user and host group.
                    var paymentMethods = paymentMethodsService.GetUserPaymentMethodByIdAsync(userId, hostGroupId, id).GetAwaiter().GetResult();
                    RaiseCompletedWithParam(paymentMethods);
                }
                catch (Exception ex)
                {
                    // Lookup errors are reported with their exception.
                    RaiseFailed(ex);
                }
            }
        }
    }
}


 // {{{{{{{{{{{{{{{{{ UserPaymentMethodGetOp }}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{ UserApplicationEnterprisesGetOp }}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{ UserApplicationEnterprisesGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{ UserApplicationEnterprisesGetOp }}}}}}}}}}}}}}}}}}}}}}}}


namespace ServerService
{
    //{{{{{{{{{{{{{{{{{{{{{ UserApplicationEnterprisesGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// UserApplicationEnterprisesGetOp lists application enterprises for the session user and
        /// host group, narrowed by a client filter.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class UserApplicationEnterprisesGetOp : ClientOpBase
        {
            public UserApplicationEnterprisesGetOp(SharedLib.Commands.IDispatcherCommand cmd)
                : base(cmd)
            { }

            /// <summary>
            /// Execute checks the session user and host group, decodes the filter and returns the
            /// service's list.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    int userId;
                    // The user id is taken from the session, never from the client.
                    if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out userId))
                    {
                        ThrowAccessDenied();
                    }
                    int? hostGroupId;
                    // A null host group id from a successful lookup is passed on unchanged.
                    if (!Service.Current.TryGetCurrentSessionHostGroupId(Dispatcher, out hostGroupId))
                    {
                        ThrowAccessDenied();
                    }
                    Gizmo.Web.Api.Models.UserApplicationEnterprisesFilter filters;
                    // A failed decode of the filter at position 1 is reported under filters.
                    if (!MessagePackTryReadObject<Gizmo.Web.Api.Models.UserApplicationEnterprisesFilter>(1, out filters))
                    {
                        RaiseInvalidParams("filters");
                        return;
                    }
                    var applicaitonEnterprisesService = GetRequiredService<Gizmo.Server.Services.Repositories.UserApplicationEnterprisesService>();
                    // The query blocks until it completes; its result is returned unchanged.
                    var applicatoinEnterprises = applicaitonEnterprisesService.GetUserApplicationEnterprisesAsync(userId, hostGroupId, filters).GetAwaiter().GetResult();
                    RaiseCompletedWithParam(applicatoinEnterprises);
                }
                catch (Exception ex)
                {
                    // Query errors are reported with their exception.
                    RaiseFailed(ex);
                }
            }
        }
    }
}


 // {{{{{{{{{{{{{{{{{{{{{{{{{{ UserApplicationEnterpriseGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{{ UserApplicationEnterpriseGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{{{{{{{{ UserApplicationEnterpriseGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}


namespace ServerService
{
    //{{{{{{{{{{{{{{{{{{{{ UserApplicationEnterpriseGetOp }}}}}}}}}}}}}}}}}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// UserApplicationEnterpriseGetOp returns one application enterprise by id within the
        /// session user's and host group's scope.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class UserApplicationEnterpriseGetOp : ClientOpBase
        {
            public UserApplicationEnterpriseGetOp(SharedLib.Commands.IDispatcherCommand cmd)
                : base(cmd)
            { }

            /// <summary>
            /// Execute resolves the session scope, decodes the id and calls
            /// GetUserApplicationEnterpriseByIdAsync.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    int userId;
                    // The session user check precedes every parameter read.
                    if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out userId))
                    {
                        ThrowAccessDenied();
                    }
                    int? hostGroupId;
                    // The nullable host group id is forwarded unchanged.
                    if (!Service.Current.TryGetCurrentSessionHostGroupId(Dispatcher, out hostGroupId))
                    {
                        ThrowAccessDenied();
                    }
                    int id;
                    // The enterprise id at position 1 must decode as an int.
                    if(!MessagePackTryReadObject<int>(1, out id))
                    {
                        RaiseInvalidParams("id");
                        return;
                    }
                    var applicaitonEnterprisesService = GetRequiredService<Gizmo.Server.Services.Repositories.UserApplicationEnterprisesService>();
                    // The lookup result is sent back as is.
                    var applicatoinEnterprise = applicaitonEnterprisesService.GetUserApplicationEnterpriseByIdAsync(userId, hostGroupId, id).GetAwaiter().GetResult();
                    RaiseCompletedWithParam(applicatoinEnterprise);
                }
                catch (Exception ex)
                {
                    // Lookup errors are reported with their exception.
                    RaiseFailed(ex);
                }
            }
        }
    }
}


 // {{{{{{{{{{ UserApplicationCategoriesGetOp }}}}}}}}}}}
 // {{{{{{{{{{{{{{ UserApplicationCategoriesGetOp }}}}}}}}}}}}}

 // {{{{{{{{{{{{{{{{ UserApplicationCategoriesGetOp }}}}}}}}}}}}}}



namespace ServerService
{
    //{{{{{{{{{{{{{{{{ UserApplicationCategoriesGetOp }}}}}}}}}}}}}}}
    namespace Operations
    {
        /// <summary>
        /// UserApplicationCategoriesGetOp lists application categories for the session user and
        /// host group, narrowed by a client filter.
        /// </summary>
        [SharedLib.Dispatcher.MessagePackSerialize]
        class UserApplicationCategoriesGetOp : ClientOpBase
        {
            public UserApplicationCategoriesGetOp(SharedLib.Commands.IDispatcherCommand cmd)
                : base(cmd)
            { }

            /// <summary>
            /// Execute checks the session user and host group, decodes the filter, queries
            /// UserApplicationCategoriesService and returns the categories.
            /// </summary>
            public override void Execute()
            {
                try
                {
                    int userId;
                    // The user id always comes from the session on this dispatcher.
                    if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out userId))
                    {
                        ThrowAccessDenied();
                    }
                    int? hostGroupId;
                    // A null host group id from a successful lookup is passed on unchanged.
                    if (!Service.Current.TryGetCurrentSessionHostGroupId(Dispatcher, out hostGroupId))
                    {
                        ThrowAccessDenied();
                    }
                    Gizmo.Web.Api.Models.UserApplicationCategoriesFilter filters;
                    // The categories filter at position 1 is required; a failed decode is reported
                    // as filters.
                    if (!MessagePackTryReadObject<Gizmo.Web.Api.Models.UserApplicationCategoriesFilter>(1, out filters))
                    {
                        RaiseInvalidParams("filters");
                        return;
                    }
                    var applicaitonCategoriesService = GetRequiredService<Gizmo.Server.Services.Repositories.UserApplicationCategoriesService>();
                    // User id, host group id and filter go to the service together, and the call
                    // blocks until the categories are loaded.
                    var applicatoinCategories = applicaitonCategoriesService.GetUserApplicationCategoriesAsync(userId, hostGroupId, filters).GetAwaiter().GetResult();
                    RaiseCompletedWithParam(applicatoinCategories);
                }
                catch (Exception ex)
                {
                    // Query errors are reported with their exception.
                    RaiseFailed(ex);
                }
            }
        }
    }
}


 // {{{{{{{{{{{{{ UserApplicationCategoriesGetOp }}}}}}}}}}}}}
