/*
 * Implements the user-account part of the partial Service class: lookups, existence checks, note
 * maintenance and user creation, update and settings changes. Each read opens its own non-proxy
 * context from GetDbNonProxyContext and disposes it before returning. Most changes to a user are
 * passed on to the matching OnUser... method. UserCrateAsync and UserUpdateAsync first validate
 * the username, check uniqueness and group existence inside a context, and only after that context
 * is disposed build a UserMember for OnUserCreate or OnUserUpdate. Two private helpers run a user
 * sync operation through a dispatcher and decide whether age and hour rules block a login.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.Hosting;
using SharedLib;
using SharedLib.Dispatcher;
using SharedLib.Dispatcher.Exceptions;
using SharedLib.Commands;
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Matches users on the last MOBILE_PHONE_LENGTH characters of the input, so a number given
        /// with an extra prefix can still find the stored number; returns true only when exactly
        /// one stored mobile number ends with those digits.
        /// </summary>
        public bool UserGetByMobilePhone(string mobilePhone, out UserMember user)
        {
            // The out parameter is cleared first so that every false return leaves it null.
            user = null;

            if (mobilePhone == null)
            {
                return false;
            }

            // A shorter input cannot supply a full suffix, and the start position computed below
            // would be negative, which Substring rejects.
            if (mobilePhone.Length < MOBILE_PHONE_LENGTH)
            {
                return false;
            }

            // If the length constant were 10 and the input had 13 characters, the start would be 3
            // and the last 10 characters would be kept.
            var substringStartPosition = mobilePhone.Length - MOBILE_PHONE_LENGTH;

            var phoneNumber = mobilePhone.Substring(substringStartPosition, MOBILE_PHONE_LENGTH);

            // Ensure the phone number is numeric
            if (!phoneNumber.All(char.IsDigit))
            {
                return false;
            }

            using (var dbc = GetDbNonProxyContext())
            {
                // Multiple users can have the same phone number, but mobilePhone does not contain the full number
                // All users with the same ending phone number should be fetched from db
                var queryable = dbc.UsersMember.Include(user => user.Attributes).Where(user => user.MobilePhone.EndsWith(phoneNumber));

                // Zero matches and several matches both return false, so an ambiguous suffix never
                // picks one user arbitrarily; Count and FirstOrDefault each run their own query.
                if (queryable.Count() != 1)
                {
                    return false;
                }

                user = queryable.FirstOrDefault();
            }

            return true;
        }

        /// <summary>
        /// The result is true exactly when UserGet returns a non-null member for the id.
        /// </summary>
        public bool UserTryGet(int userId, out UserMember user)
        {
            user = UserGet(userId);

            return user != null;
        }

        public bool UsernameTryGet(int userId, out string username)
        {
            username = null;

            using (var dbc = GetDbNonProxyContext())
            {
                // Only the Username column is projected, so no entity is loaded; when no row
                // matches, the result is null and the method returns false.
                username = dbc.UsersMember.Where(user => user.Id == userId).Select(user => user.Username).FirstOrDefault();
            }

            return username != null;
        }

        public bool UserExist(int userId)
        {
            using (var dbc = GetDbNonProxyContext())
            {
                // This is a read-only existence check, so the query uses AsNoTracking and the
                // context tracks nothing.
                return dbc.UsersMember.AsNoTracking().Any(x => x.Id == userId);
            }
        }

        /// <summary>
        /// Treats the input as a login identifier and tries three matches in order, returning true
        /// at the first hit: username ignoring case, then mobile-number suffix if the input parses
        /// as a mobile phone, then email ignoring case if the input is a valid address.
        /// </summary>
        public bool UserExist(string username)
        {
            // Blank or whitespace-only input also throws ArgumentNullException, not only null.
            if (string.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentNullException("username");
            }

            using (DefaultDbContext dbc = this.GetDbNonProxyContext())
            
            {
                if (dbc.UsersMember.Where(user => user.Username.ToLower() == username.ToLower()).Any())
                {
                    return true;
                }

                string exactMobilePhone;
                if (Validaton.IsValidMobilePhoneWithParse(username, String.Empty, out exactMobilePhone))
                {
                    // ends with because it could be "prefix" + XXXXXXXXXX
                    if (dbc.UsersMember.Where(user => user.MobilePhone.EndsWith(exactMobilePhone)).Any())
                    {
                        return true;
                    }
                }

                // Email is tried only for strings that pass address validation, so a plain name
                // never reaches the email comparison.
                if (Validaton.IsValidEmailAddress(username))
                {
                    if (dbc.UsersMember.Where(user => user.Email.ToLower() == username.ToLower()).Any())
                    {
                        return true;
                    }
                } 

                return false;
            }
        }

        /// <summary>
        /// Blank or whitespace-only input throws before any database access.
        /// </summary>
        public bool UserEmailExist(string email)
        {
            if (String.IsNullOrWhiteSpace(email))
            {
                throw new ArgumentNullException(nameof(email));
            }

            using (var dbc = GetDbNonProxyContext())
            {
                // Unlike UserExist(string), the email here is compared with plain equality in the
                // query and no lower-casing is applied.
                return dbc.UsersMember.AsNoTracking().Any(x => x.Email == email);
            }
        }

        public bool UserLoginExist(string loginName)
        {
            if (String.IsNullOrWhiteSpace(loginName))
            {
                throw new ArgumentNullException(nameof(loginName));
            }

            // UserExist already matches emails for valid addresses, so UserEmailExist adds an
            // exact-equality email match even when the input does not pass address validation.
            return (UserExist(loginName) || UserEmailExist(loginName));
        }

        public byte[] UserPictureGet(int userId)
        {
            UserPicture userPicture = null;

            using (var dbc = GetDbNonProxyContext())
            {
                // The DemandFind result is discarded; the call serves only as a check on the
                // member before the picture is looked up under the same key. A user without a
                // picture row returns null.
                dbc.DemandFind<UserMember>(userId);
                userPicture = dbc.UsersPictures.Find(userId);

                return userPicture?.Picture;
            }
        }

        public int? UserGroupIdGet(int userId)
        {
            using (var dbc = this.GetDbNonProxyContext())
            {
                // The group id comes from the member row that DemandFind loaded.
                var userMember = dbc.DemandFind<UserMember>(userId);

                return userMember.UserGroupId;
            }
        }

        public UserGroup UserGroupGetByUserId(int userId)
        {
            using (var dbc = this.GetDbNonProxyContext())
            {
                var userMember = dbc.DemandFind<UserMember>(userId);

                // Uses two lookups: the member for its group id, then the group by that id.
                return dbc.DemandFind<UserGroup>(userMember.UserGroupId);
            }
        }

        public int? UserIdGet(string username)
        {
            if (String.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentNullException(nameof(username));
            }

            using (DefaultDbContext dbc = this.GetDbNonProxyContext())
            {
                // SingleOrDefault uses exact equality on Username and throws
                // InvalidOperationException if more than one row matches; only Id is read, so the
                // variable is typed as EntityBase.
                EntityBase user = dbc.UsersMember.SingleOrDefault(user => user.Username == username);

                return user?.Id;
            }
        }

        /// <summary>
        /// An unknown username throws EntityNotFoundException instead of returning false; a known
        /// one is resolved to its id and checked by the id overload.
        /// </summary>
        public bool UserCredentialsValid(string username, string password)
        {
            if (String.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentNullException(nameof(username));
            }

            UserMember user = UserGet(username);

            if (user == null)
            {
                throw new EntityNotFoundException(new object[] { username }, typeof(UserMember));
            }

            return UserCredentialsValid(user.Id, password);
        }

        public bool UserCredentialsValid(int userId, string password)
        {
            // The existence check runs before the credential lookup, so an unknown id throws here
            // rather than reaching CredentialGet.
            UserMember user = UserGet(userId);

            if (user == null)
            {
                throw new EntityNotFoundException(userId, typeof(UserMember));
            }

            var crdential = CredentialGet(userId);

            return UserCredentialsValid(crdential, password);
        }

        public bool UserIsGuest(int userId)
        {
            using (var dbc = GetDbNonProxyContext())
            {
                // dbc.Users covers every user kind, so a missing id throws, while an existing
                // member id falls through and returns false from the UsersGuest check.
                if (!dbc.Users.Any(user => user.Id == userId))
                {
                    throw new EntityNotFoundException(userId, typeof(UserGuest));
                }

                return dbc.UsersGuest.Any(user => user.Id == userId);
            }
        }

        public IEnumerable<UserNote> UserNoteGet(int userId)
        {
            // Builds a single equality filter on the UserId property and reuses the filter-based
            // overload.
            return UserNoteGet(Filter.CreateSingle("UserId", userId, Op.Equals));
        }

        public IEnumerable<UserNote> UserNoteGet(IEnumerable<Filter> filters)
        {
            using (var dbc = GetDbNonProxyContext())
            {
                // The same filters drive the predicate, the Include call and the ToResultSet call,
                // so the included navigation properties and the result shaping follow the caller's
                // filters.
                var expression = ExpressionBuilder.GetExpression<UserNote>(filters);

                return dbc.UserNotes.AsNoTracking().Include(filters).Where(expression).ToResultSet(filters);
            }
        }

        public void UserNoteAdd(UserNote entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            using (var dbc = GetDbNonProxyContext())
            {
                // Setting the entry state to Added marks this entity for insertion without a prior
                // lookup; SaveChanges writes it before the context is disposed.
                dbc.Entry(entity).State = EntityState.Added;
                dbc.SaveChanges();
            }
        }

        public void UserNoteUpdate(UserNote entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            using (var dbc = GetDbNonProxyContext())
            {
                // The Modified state marks every property as changed, so all columns are written
                // from the given entity, including any the caller left at default values.
                dbc.Entry(entity).State = EntityState.Modified;
                dbc.SaveChanges();
            }
        }

        public void UserNoteRemove(int entityId)
        {
            using (var dbc = GetDbNonProxyContext())
            {
                // The note is loaded first so that the Deleted state is applied to an entity taken
                // from the database.
                var entity = dbc.DemandFind<UserNote>(entityId);

                dbc.Entry(entity).State = EntityState.Deleted;
                dbc.SaveChanges();
            }
        }

        /// <summary>
        /// Validates the username, checks that the username and any non-blank email are unique and
        /// that the group exists, then closes the context before building the member. The returned
        /// id is whatever newmember.Id holds after OnUserCreate.
        /// </summary>
        public async Task<int> UserCrateAsync(UserAddParameters user)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            if (user.Username.Contains(" "))
            {
                throw new InvalidPropertyException(nameof(user.Username), "White-spaces are not allowed.");
            }

            if (!ValidationFileInvalidCharacters.IsValid(user.Username))
            {
                throw new InvalidPropertyException(nameof(user.Username), "Invalid characters found or system reserved name.");
            }

            using (var cx = GetDbNonProxyContext())
            {
                await cx.DemandUniqueAsync<UserMember>(nameof(user.Username), user.Username).ConfigureAwait(continueOnCapturedContext: false);

                // A blank email skips the uniqueness check, so several users may be created
                // without an email.
                if (!String.IsNullOrWhiteSpace(user.Email))
                {
                    await cx.DemandUniqueAsync<UserMember>(nameof(user.Email), user.Email);
                }

                // ensure group exist
                await cx.DemandFindAsync<UserGroup>(user.UserGroupId);
            }

            // The member is copied field by field from the parameters; no password is set here.
            var newmember = new UserMember()
            {
                Username = user.Username,
                UserGroupId = user.UserGroupId,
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
                Identification = user.Identification
            };

            OnUserCreate(newmember);

            return newmember.Id;
        }

        public void UserCreate(UserMember user)
        {
            this.OnUserCreate(user);
        }

        public async Task UserUpdateAsync(UserUpdateParameters user)
        {
            if (user == null)
            {
                throw new ArgumentNullException(nameof(user));
            }

            // A null username is allowed on update, unlike on create, and means the stored name is
            // kept.
            if (user.Username != null && user.Username.Contains(" "))
            {
                throw new InvalidPropertyException(nameof(user.Username), "White-spaces are not allowed.");
            }

            if (!ValidationFileInvalidCharacters.IsValid(user.Username))
            {
                throw new InvalidPropertyException(nameof(user.Username), "Invalid characters found or system reserved name.");
            }

            UserMember userMember;
            using (var cx = this.GetDbNonProxyContext())
            {
                // existing user
                var userEntity = await cx.DemandFindEntityAsync<UserMember>(user.UserId).ConfigureAwait(continueOnCapturedContext: false);

                if (!String.IsNullOrWhiteSpace(user.Username))
                {
                    // Rows with the user's own id are excluded, so saving a user under the
                    // unchanged name does not count as a conflict.
                    bool usernameExists = await cx.UsersMember.Where(member => member.Username == user.Username && member.Id != user.UserId).AnyAsync();
                    if (usernameExists)
                    {
                        throw new NonUniqueEntityValueException(nameof(UserMember.Username), user.Username, typeof(UserMember));
                    }
                }
                else
                {
                    // The parameter object itself is updated with the stored name, so the member
                    // built below keeps the current username.
                    user.Username = userEntity.Username;
                }

                if (!String.IsNullOrWhiteSpace(user.Email))
                {
                    bool emailExists = await cx.UsersMember.Where(member => member.Email == user.Email && member.Id != user.UserId).AnyAsync();
                    if (emailExists)
                    {
                        throw new NonUniqueEntityValueException(nameof(UserMember.Email), user.Email, typeof(UserMember));
                    }
                }

                if (user.UserGroupId.HasValue)
                {
                    // ensure group exist
                    await cx.DemandFindAsync<UserGroup>(user.UserGroupId.Value);
                }
                else
                {
                    // When no group is given, the stored group is copied back so the member below
                    // keeps its current group.
                    user.UserGroupId = userEntity.UserGroupId;
                }

                // Only Username and UserGroupId fall back to stored values; every other field is
                // taken as given, so a null Email or FirstName in the parameters is carried into
                // the member as null.
                userMember = new UserMember
                {
                    Id = user.UserId,
                    Username = user.Username,
                    UserGroupId = user.UserGroupId.GetValueOrDefault(),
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
                    Identification = user.Identification
                };
            }

            // Runs after the context is disposed; the member passed on is a fresh object and is
            // not tracked by the context used for validation.
            this.OnUserUpdate(userMember);
        }

        public void UserUpdate(UserMember user)
        {
            this.OnUserUpdate(user);
        }

        public void UserRemove(int userId)
        {
            this.OnUserRemove(userId);
        }

        public void UserDelete(int userId)
        {
            this.OnUserDelete(userId);
        }

        public void UserUndelete(int userId)
        {
            this.OnUserUndelete(userId);
        }

        public void UserRename(int userId, string newUserName)
        {
            this.OnUserRename(userId, newUserName);
        }

        public void UserDisable(int userId, bool disable)
        {
            // The two-argument overload passes no enable date.
            this.OnUserSetDisabled(userId, disable, null);
        }

        public void UserDisable(int userId, bool disable, DateTime? enableDate = null)
        {
            this.OnUserSetDisabled(userId, disable, enableDate);
        }

        public void UserNegativeBalanceEnable(int userId, bool? enable = null)
        {
            this.OnUserAllowNegativeBalance(userId, enable);
        }

        public void UserGroupSet(int userId, int newGroupId)
        {
            this.OnUserSetGroup(userId, newGroupId);
        }

        public void UserPasswordChange(int userId, string oldPassword, string newPassword)
        {
            // A missing user throws from UserCredentialsValid; a wrong old password throws
            // AccessDeniedException with the WRONG_PASSWORD code and nothing is changed.
            if (this.UserCredentialsValid(userId, oldPassword))
            {
                this.UserPasswordSet(userId, newPassword);
                return;
            }
            throw new AccessDeniedException("WRONG_PASSWORD");
        }

        public void UserPasswordSet(int userId, string newPassword)
        {
            // This overload always passes allowNull as false.
            this.UserPasswordSet(userId, newPassword, allowNull: false);
        }

        public void UserPasswordSet(int userId, string newPassword, bool allowNull)
        {
            this.OnUserSetPassword(userId, newPassword, allowNull);
        }

        public void UserEmailSet(int userId, string newEmail)
        {
            this.OnUserSetEmail(userId, newEmail);
        }

        public void UserPictureSet(int userId, byte[] imageData)
        {
            this.OnUserSetPicture(userId, imageData);
        }

        public void UserSmartCardUIDSet(int userId, string smartCardUID)
        {
            this.OnUserSmartCardUIDSet(userId, smartCardUID);
        }

        public void UserPersonalInfoRequest(int userId)
        {
            using (var dbc = this.GetDbNonProxyContext())
            {
                var userEntity = dbc.DemandFind<UserMember>(userId);

                // The flag is written only when it is not already set, so repeated requests cause
                // no further database writes.
                if (!userEntity.IsPersonalInfoRequested)
                {
                    userEntity.IsPersonalInfoRequested = true;

                    // Marking only this property as modified limits the update to the
                    // IsPersonalInfoRequested column.
                    dbc.Entry(userEntity).Property(x => x.IsPersonalInfoRequested).IsModified = true;
                    dbc.SaveChanges();
                }
            }
        }

        public void UserBillingOptionSet(int userId, SharedLib.BillingOption? option)
        {
            using (var dbc = this.GetDbNonProxyContext())
            {
                // The handler receives this context, so it works inside it before the using block
                // disposes it.
                this.OnUserBillingOptionSet(userId, option, dbc);
            }
        }

        /// <summary>
        /// Checks the dispatcher, creates a User-type sync operation with the given parameters, and
        /// awaits both its start and its completion, so the caller resumes only after the operation
        /// has finished.
        /// </summary>
        private async Task StartUserOperationAsync(IMessageDispatcher dispatcher, params object[] parameters)
        {
            dispatcher.ThrowIfInvalidDispatcher();

            ISyncOperation op = dispatcher.CreateSyncOperation(CommandType.User, parameters);

            await op.StartAsync();
            await op.WaitCompleteAsync();
        }

        /// <summary>
        /// Returns true when the login should be blocked. Restrictions are checked from the lowest
        /// maximum age upward, and the first one that both covers the user's age and covers the
        /// current time of day blocks the login.
        /// </summary>
        private bool UserAgeRestrictsLogin(DateTime? userBirthDate)
        {
            // Age restrictions
            if (Configuration.Service.General.AgeHourRestrictions?.IsEnabled ?? false)
            {
                // When restrictions are enabled but the birth date is unknown, the method falls
                // through to return true and blocks the login.
                if (userBirthDate != null)
                {
                    // Sort from inner to outter restrictions (18 years old should be checked before 21 years old)
                    var restrictions = Configuration.Service.General.AgeHourRestrictions.Restrictions.OrderBy(a => a.MaximumAge);

                    foreach (var restriction in restrictions)
                    {
                        // The current time is read again for each restriction, and only its time
                        // of day is compared with the restriction window.
                        var now = SharedLib.InternalDate.Now;
                        var currentTimeSpan = new TimeSpan(now.Hour, now.Minute, now.Second);

                        // Max age in current time
                        var maximumAgeDate = ((DateTime)userBirthDate).AddYears(restriction.MaximumAge);

                        // Person is younger than the restriction age
                        if (now < maximumAgeDate)
                        {
                            // Restriction is less than day limit
                            if (restriction.TimeFrom < restriction.TimeTo)
                            {
                                // TimeFrom < Now < TimeTo
                                if (restriction.TimeFrom < currentTimeSpan && currentTimeSpan < restriction.TimeTo)
                                {
                                    return true;
                                }
                            }
                            else
                            {
                                // Now > TimeFrom || Now < TimeTo
                                if (restriction.TimeFrom < currentTimeSpan || currentTimeSpan < restriction.TimeTo)
                                {
                                    return true;
                                }
                            }
                        }
                    }

                    // No age restrictions               
                    return false;
                }

                return true;
            }

            // Do not check age restrictions

            return false;
        }
    }
}
