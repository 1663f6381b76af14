/*
 * Applies per-user changes to the database and then announces each one: soft delete and undelete,
 * hard removal, group, password, email, picture, disabled state, smart card UID, username,
 * negative balance and billing options. Most operations open their own context, load the user,
 * mark the changed columns as modified, save, and then call a matching OnPost method that raises a
 * profile change event. Because every event is raised after SaveChanges returns, a failing save
 * throws before anything is announced. Profile folders are handled after the save: deletion
 * removes the folder on a background task, and renaming moves it.
 */
using System.Threading.Tasks;
using BelvaZo.Core;
using System.IO;
using Gizmo.Web.Api.Messaging;
using Gizmo.Server.Services;
using Microsoft.Extensions.DependencyInjection;
using Gizmo.Server.Services.Repositories;
using SharedLib;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using SharedLib;
using System;
using Gizmo.Web.Api.Messaging;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using Gizmo.Web.Api.Models;
using CoreLib;


#nullable enable

namespace ServerService
{
    partial class Service
    {
        #region Delete/Reovery functions

        /// <summary>
        /// Unlike the other post hooks, this one passes the whole member entity into the Update
        /// event.
        /// </summary>
        void OnPostUserUpdate(UserMember user) {
            RaiseUserProfileChangeEvent(new UserProfileEventArgs(user.Id, user, UserChangeType.Update));
        }

        void OnUserDelete(int userId)
        {
            // If the lookup yields no object, userName stays null and is passed on to
            // GetUserBaseFolderPath as it is.
            string? userName = null;
            using (var cx = GetDbContext())
            {
                var m = cx.DemandFind<UserMember>(userId);
                if (m is object)
                {
                    userName = m.Username;
                    // Soft delete keeps the row and only flags it. Marking IsDeleted as modified
                    // makes sure that column is included in the save.
                    m.IsDeleted = true;
                    cx.Entry(m).Property(x => x.IsDeleted).IsModified = true;
                    cx.SaveChanges();
                }
            }

            var USER_DATA_PATH = GetUserBaseFolderPath(userName, true);
            // The folder is removed in the background, so the caller does not wait for disk work.
            Task.Run(() =>
            {
                if (Directory.Exists(USER_DATA_PATH))
                {
                    cyDirectory.RemoveDirectory(USER_DATA_PATH, true, 3, null);
                }
            }).ContinueWith(task => {
                foreach (var err in task.Exception!.InnerExceptions)
                {
                    LogAddError($"User profile deletion of {userName} failed. Full profile path {USER_DATA_PATH}.", err);

                }

            }, TaskContinuationOptions.OnlyOnFaulted);

            // The Delete event does not wait for the folder removal, and it is raised whether or
            // not the user was found.
            OnPostUserDelete(userId);

        }

        void OnPostUserDelete(int userId)
        {
            RaiseUserProfileChangeEvent(new UserProfileChangeEventArgs(userId, UserChangeType.Delete));
        }

        void OnUserUndelete(int userId)
        {
            using (var cx = GetDbContext())
            {
                // Find returns null for an unknown id. In that case nothing is saved and no
                // Undelete event is raised.
                var m = cx.UsersMember.Find(userId);
                if (m is object)
                {
                    m.IsDeleted = false;
                    cx.Entry(m).Property(x => x.IsDeleted).IsModified = true;
                    cx.SaveChanges();

                    OnPostUserUndelete(userId);
                }
            }
        }

        void OnPostUserUndelete(int userId)
        {
            RaiseUserProfileChangeEvent(new UserProfileChangeEventArgs(userId, UserChangeType.Undelete));
        }

        void OnUserRemove(int userId)
        {
            using (var cx = GetDbContext())
            {
                var user =  cx.UsersMember.Find(userId);
                if (user is object)
                {
                    // Sessions, session changes and app ratings reached through the user's
                    // collections are deleted in the same SaveChanges as the user row.
                    cx.Sessions.RemoveRange(user.UserSessions);
                    cx.SessionsChanges.RemoveRange(user.UserSessionsChanges);
                    cx.AppRatings.RemoveRange(user.AppRatings);
                    cx.Entry(user).State = Microsoft.EntityFrameworkCore.EntityState.Deleted;
                    cx.SaveChanges();
                    OnPostUserRemove(userId);
                }
            }
        }

        void OnPostUserRemove(int userId)
        {
            RaiseUserProfileChangeEvent(new UserProfileChangeEventArgs(userId, UserChangeType.Remove));
        }

        #endregion

        #region Set Informations ops

        void OnUserSetGroup(int userId, int groupId)
        {
            // o holds the previous group id so the event can report both the old and the new
            // group.
            var o = 0;
            using (var cx = GetDbContext())
            {
                var m = cx.DemandFind<UserMember>(userId);
                o = m.UserGroupId;
                m.UserGroupId = groupId;
                cx.Entry(m).Property(x => x.UserGroupId).IsModified = true;
                cx.SaveChanges();
            }

            OnPostUserSetGroup(userId, o, groupId);
            // This runs only after the group change has been saved and the event raised.
            UserNegativeBalanceEnable(userId);
        }

        void OnPostUserSetGroup(int userId, int oldGroupId, int newGroupId)
        {
            RaiseUserProfileChangeEvent(new UserGroupChangedEventArgs(userId, oldGroupId, newGroupId));
        }


        void OnUserSetPassword(int userId, string newPassword, bool allowNull = false)
        {
            using (var cx = GetDbContext())
            {
                var user = cx.DemandFind<UserMember>(userId);

                // The password is written through the context that was just opened. allowNull is
                // passed on unchanged.
                CredentialsSetPassword(userId, newPassword, allowNull, cx);
            }

            OnPostUserSetPassword(userId, newPassword, allowNull);

        }

        void OnPostUserSetPassword(int userId, string password, bool allowNull)
        {
            RaiseUserProfileChangeEvent(new UserPasswordChangedEventArgs(userId, password));
        }

        void OnUserSetEmail(int userId, string? newEmail)
        {
            string? oldEmail = null; ;

            using (var cx = GetDbContext())
            {
                var u = cx.DemandFind<UserMember>(userId);
                // The previous address is captured before it is overwritten. A null newEmail is
                // stored as null.
                oldEmail = u.Email;
                u.Email = newEmail;
                cx.Entry(u).Property(x => x.Email).IsModified = true;
                cx.SaveChanges();
            }

            OnPostUserSetEmail(userId, oldEmail, newEmail);
        }

        void OnPostUserSetEmail(int userId, string? oldEmail, string? newEmail)
        {
            RaiseUserProfileChangeEvent(new UserEmailChangedEventArgs(userId, oldEmail, newEmail));
        }

        void OnUserSetPicture(int userId, byte[]? picture)
        {
            byte[]? oldPicture = null;
            using (var cx = GetDbNonProxyContext())
            {
                var u = cx.DemandFind<UserMember>(userId);
                // A picture row uses the user's id as its key, so it is looked up by userId.
                var tx = cx.UsersPictures.Find(userId);

                if (tx is null)
                {
                    // Without an existing row, a new one is inserted and oldPicture stays null in
                    // the event.
                    cx.UsersPictures.Add(new UserPicture
                    {
                        Id = userId,
                        Picture = picture!
                    });
                }
                else
                {
                    // With an existing row, the old bytes are kept for the event before they are
                    // replaced.
                    oldPicture = tx.Picture;
                    tx.Picture = picture!;
                    cx.Entry(tx).Property(x => x.Picture).IsModified = true;
                }

                cx.SaveChanges();
            }

            OnPostUserSetPicture(userId, oldPicture, picture);

        }

        void OnPostUserSetPicture(int userId, byte[]? oldPicture, byte[]? newPicture)
        {
            RaiseUserProfileChangeEvent(new UserPictureChangedEventArgs(userId, oldPicture, newPicture));
        }

        void OnUserSetDisabled(int userId, bool disable, DateTime? enableDate = null)
        {

            // nowDate is set only on the disable path. When the user is enabled, the event gets a
            // null disabled date.
            DateTime? nowDate = default;
            using (var cx = GetDbNonProxyContext())
            {
                var u = cx.DemandFind<UserMember>(userId);
                u.IsDisabled = disable;
                if (!disable)
                {
                    // Enabling clears EnableDate and DisabledDate only when a scheduled EnableDate
                    // exists. If EnableDate is null, DisabledDate keeps its stored value.
                    if (u.EnableDate is not null)
                    {
                        u.EnableDate = null;
                        u.DisabledDate = null;
                        cx.Entry(u).Property(x => x.EnableDate).IsModified = true;
                        cx.Entry(u).Property(x => x.DisabledDate).IsModified = true;
                    }
                }
                else
                {
                    // Without an enableDate, any EnableDate already stored is left unchanged while
                    // the user is disabled again.
                    if (enableDate != null)
                    {
                        u.EnableDate = enableDate;
                        cx.Entry(u).Property(x => x.EnableDate).IsModified = true;
                    }
                    // Every disable stamps DisabledDate with InternalDate.Now.
                    nowDate = InternalDate.Now;
                    u.DisabledDate = nowDate;
                    cx.Entry(u).Property(x => x.DisabledDate).IsModified = true;
                }
                cx.Entry(u).Property(x => x.IsDisabled).IsModified = true;
                cx.SaveChanges();
            }
            // The event carries the enableDate argument, not the value stored on the user.
            OnPostUserSetDisabled(userId, disable, enableDate, nowDate);
        }
        void OnPostUserSetDisabled(int userId, bool disabled, DateTime? enableDate, DateTime? disabledDate)
        {
            RaiseUserProfileChangeEvent(new UserEnabledChangedEventArgs(userId, disabled, enableDate, disabledDate));
            // Besides the profile event, a message goes to the real-time events service. The
            // returned task is discarded, so it is not awaited here and its failures are not
            // observed.
            var realtimeEventsService = ServiceProvider.GetRequiredService<IRealTimeEventsService>();
            _ = realtimeEventsService.WriteAsync(new UserEnabledChangedEventMessage() { UserId = userId, Disabled = disabled, EnableDate = enableDate, DisabledDate = disabledDate });
        }

        void OnUserSmartCardUIDSet(int userId, string? smartCardUID)
        {
            // Null, empty or whitespace input skips the check and clears the UID. Any other value
            // must be 11 to 255 characters long, so "12345" (length 5) throws.
            if (!string.IsNullOrWhiteSpace(smartCardUID) && (smartCardUID.Length < 11 | smartCardUID.Length > 255))
            {
                throw new ArgumentOutOfRangeException(nameof(smartCardUID));
            }

            using (var cx = GetDbNonProxyContext())
            {
                var u = cx.DemandFind<UserMember>(userId);
                u.SmartCardUID = !string.IsNullOrWhiteSpace(smartCardUID) ? smartCardUID : null;
                cx.Entry(u).Property(x => x.SmartCardUID).IsModified = true;
                cx.SaveChanges();
            }
            // The event receives the argument as given, so a whitespace-only value is reported as
            // it is even though null was stored.
            OnPostUserSmartCardUIDSet(userId, smartCardUID);
        }

        void OnPostUserSmartCardUIDSet(int userId, string? smartCardUID)
        {
            RaiseUserProfileChangeEvent(new UserSmartCardChangedEventArgs(userId, smartCardUID));
        }

        void OnUserRename(int userId, string? newUserName)
        {
            // Whitespace-only names are rejected with ArgumentNullException as well, not only
            // null.
            if (string.IsNullOrWhiteSpace(newUserName))
            {
               throw new ArgumentNullException(nameof(newUserName));
            }

            string? oldUserName = null;
            using (var cx = GetDbContext())
            {
                var user = cx.DemandFind<UserMember>(userId);
                oldUserName = user.Username;
                user.Username = newUserName;
                cx.Entry(user).Property(x => x.Username).IsModified = true;
                cx.SaveChanges();
            }

            // Folder work happens after the rename is committed. Failures are traced and
            // swallowed, so the database change stands and the event is still raised.
            try
            {
                string oldUserDir = GetUserBaseFolderPath(oldUserName!, false);
                string newUserDir = GetUserBaseFolderPath(newUserName!, false);
                if (Directory.Exists(oldUserDir))
                {
                    if (Directory.Exists(newUserDir))
                    {
                        // The existing target folder is removed first so that Directory.Move can
                        // use the name. Directory.Delete without the recursive flag throws on a
                        // non-empty folder, and that exception lands in the catch below.
                        Directory.Delete(newUserDir);
                    }
                    Directory.Move(oldUserDir, newUserDir);
                }
                else
                {
                    // If there is no old folder, an empty one is created under the new name.
                    Directory.CreateDirectory(newUserDir);
                }
            }
            catch (Exception ex)
            {
                TraceException(ex);
            }

            OnPostUserRename(userId, oldUserName, newUserName);
        }

        void OnPostUserRename(int userId, string? oldUserName, string? newUserName)
        {
            RaiseUserProfileChangeEvent(new UserRenamedEventArgs(userId, oldUserName!, newUserName!));
        }


        #endregion

        #region Group management

        /// <summary>
        /// This overload opens a non-proxy context, delegates to the overload below, and disposes
        /// the context afterwards.
        /// </summary>
        void OnUserAllowNegativeBalance(int userId, bool? enable)
        {
            using (var cx = GetDbNonProxyContext())
            {
                OnUserAllowNegativeBalance(userId, enable, cx);
            }
        }

        /// <summary>
        /// Saves on the caller's context. A null enable is stored as null, not coerced to false.
        /// </summary>
        void OnUserAllowNegativeBalance(int userId, bool? enable, DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);
            var u = cx.DemandFind<UserMember>(userId);
            u.IsNegativeBalanceAllowed = enable;
            cx.Entry(u).Property(x => x.IsNegativeBalanceAllowed).IsModified = true;
            cx.SaveChanges();

            OnPostUserAllowNegativeBalance(userId, enable);
        }

        void OnPostUserAllowNegativeBalance(int userId, bool? enable)
        {
            RaiseUserProfileChangeEvent(new UserEnableNegativeBalanceEventArgs(userId, enable));
        }

        void OnUserBillingOptionSet(int userId, BillingOption? option, DefaultDbContext cx)
        {
            ThrowIfContextIsNull(cx);
            var m = cx.DemandFind<UserMember>(userId);
            m.BillingOptions = option;
            cx.Entry(m).Property(x => x.BillingOptions).IsModified = true;
            // When the options include NetworkAccess, the per-user negative balance setting is
            // reset to null, but only if it is not already null.
            if (option?.HasFlag(BillingOption.NetworkAccess) == true && m.IsNegativeBalanceAllowed != null)
            {
                m.IsNegativeBalanceAllowed = null;
                cx.Entry(m).Property(u => u.IsNegativeBalanceAllowed).IsModified = true;
            }
            cx.SaveChanges();

            // The billing event is raised here directly after the save, without a separate OnPost
            // method.
            RaiseUserProfileChangeEvent(new BillingOptionsChangedEventArgs(userId, option));

            // This event is raised whenever NetworkAccess is set, even when the stored value was
            // already null and nothing changed.
            if (option?.HasFlag(BillingOption.NetworkAccess) == true)
            {
                RaiseUserProfileChangeEvent(new UserEnableNegativeBalanceEventArgs(userId, null));
            }
        }

        #endregion
    }
}
