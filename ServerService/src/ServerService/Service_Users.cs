/*
 * Maps user entities to and from API models and implements lookup, creation, update and soft
 * deletion of users, plus reading a user's attributes. Create and update apply the same username
 * rules first. Inside one context they then check username and email uniqueness and confirm the
 * target user group exists and is not a guest-type group, and only then save. Passwords are stored
 * as a fresh salt plus a hash from the context helpers. Create calls OnPostUserCreate after the
 * save and ignores its failures.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server;
using Gizmo.Server.Exceptions;
using Gizmo.Web.Api.Models;
using Gizmo.Web.Api.Models.Abstractions;
using ServerService;
using SharedLib;
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace ServerService
{
    public partial class Service
    {
        /// <summary>
        /// Copies a loaded entity into the API model; IsGuest is true when the entity's runtime
        /// type is UserGuest, and credential data is not copied.
        /// </summary>
        static UserModel UserEntityToDTO(UserMember user)
        {
            var model = new UserModel()
            {
                Id = user.Id,
                Guid = user.Guid,
                Username = user.Username,
                Email = user.Email,
                UserGroupId = user.UserGroupId,
                IsNegativeBalanceAllowed = user.IsNegativeBalanceAllowed,
                IsPersonalInfoRequested = user.IsPersonalInfoRequested,
                EnableDate = user.EnableDate,
                DisabledDate = user.DisabledDate,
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
                IsGuest = user is UserGuest,
                IsDeleted = user.IsDeleted,
                IsDisabled = user.IsDisabled,

                SmartCardUid = user.SmartCardUID,
                Identification = user.Identification,
            };

            return model;
        }

        /// <summary>
        /// Builds a new untracked entity from any IUserModel; Id is set only when the model carries
        /// one, so create models leave it at its default. Guid and UserCredential are left for the
        /// callers to fill.
        /// </summary>
        static UserMember UserDTOToEntity(IUserModel user)
        {
            var entity = new UserMember();

            if (user is IModelIntIdentifier identifier)
                entity.Id = identifier.Id;
            entity.Username = user.Username;
            entity.Email = user.Email;
            entity.UserGroupId = user.UserGroupId;
            entity.IsNegativeBalanceAllowed = user.IsNegativeBalanceAllowed;
            entity.IsPersonalInfoRequested = user.IsPersonalInfoRequested;
            entity.EnableDate = user.EnableDate;
            entity.DisabledDate = user.DisabledDate;
            entity.FirstName = user.FirstName;
            entity.LastName = user.LastName;
            entity.BirthDate = user.BirthDate;
            entity.Address = user.Address;
            entity.City = user.City;
            entity.Country = user.Country;
            entity.PostCode = user.PostCode;
            entity.Phone = user.Phone;
            entity.MobilePhone = user.MobilePhone;
            entity.Sex = user.Sex;
            entity.IsDeleted = user.IsDeleted;
            entity.IsDisabled = user.IsDisabled;
            entity.SmartCardUID = user.SmartCardUid;
            entity.Identification = user.Identification;

            return entity;
        }

        public async Task<UserModel> GetUserByIdAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                // Only the UsersMember set is searched; an unknown id throws rather than returning
                // null.
                var q = cx.UsersMember.Where(a => a.Id == id);
                var user = await q.FirstOrDefaultAsync();
                if (user == null)
                {
                    throw new EntityNotFoundException(id, typeof(UserModel));
                }

                var model = UserEntityToDTO(user);
                return model;
            }
        }

        public async Task<CreateResult> CreateUserAsync(UserModelCreate item)
        {
            // Username rules run before any database access; e.g. "john doe" fails on the space
            // before the character check runs.
            if (item.Username.Contains(" "))
            {
                throw new InvalidPropertyException(nameof(UserModel.Username), "White-spaces are not allowed.");
            }

            if (!ValidationFileInvalidCharacters.IsValid(item.Username))
            {
                throw new InvalidPropertyException(nameof(UserModel.Username), "Invalid characters found or system reserved name.");
            }

            var entity = UserDTOToEntity(item);
            // Each new user gets a fresh Guid and a credential row; that row keeps no salt or
            // password when the request has no password.
            entity.Guid = Guid.NewGuid();
            entity.UserCredential = new UserCredential();

            using (var cx = GetDbNonProxyContext())
            {
                // Any existing member with the same username blocks creation.
                var userExists = await cx.UsersMember.Where(a => a.Username == item.Username).AnyAsync();
                if (userExists)
                {
                    throw new NonUniqueEntityValueException(nameof(UserModel.Username), item.Username, typeof(UserModelCreate));
                }

                // Only a null email skips this check, so an empty string is still compared against
                // other users' emails here.
                if (item.Email != null)
                { 
                    var emailExists = await cx.UsersMember.Where(a => a.Email == item.Email).AnyAsync();
                    if (emailExists)
                    {
                        throw new NonUniqueEntityValueException(nameof(UserModel.Email), item.Email, typeof(UserModelCreate));
                    }
                }

                var userGroup = await cx.UserGroups.Where(a => a.Id == item.UserGroupId).FirstOrDefaultAsync();
                if (userGroup == null)
                {
                    throw new EntityNotFoundException(item.UserGroupId, typeof(UserGroupModel));
                }

                // Regular users cannot be placed in a group flagged as guest-type; HasFlag lets
                // Options carry other flags alongside it.
                if (userGroup.Options.HasFlag(UserGroupOptionType.UserGroupGuestType))
                    throw new UserGroupException(UserGroupExceptionErrorCode.GuestNotEligable);


                if(!string.IsNullOrEmpty(item.Password))
                {
                    // A new salt is drawn for every password and the hash is computed with it, and
                    // both are stored on the credential.
                    var salt = cx.GetNewSalt();
                    var password = cx.GetHashedPassword(item.Password, salt);

                    entity.UserCredential.Salt = salt;
                    entity.UserCredential.Password = password;
                }

                cx.UsersMember.Add(entity);
                await cx.SaveChangesAsync();

                // The hook runs after the user is committed; any exception it throws is discarded,
                // so the caller still gets the new Id.
                try
                {
                    OnPostUserCreate(entity);
                }
                catch (Exception) { }

                return new CreateResult() { Id = entity.Id };
            }
        }

        public async Task<UpdateResult> UpdateUserAsync(UserModelUpdate item)
        {
            if (item.Username.Contains(" "))
            {
                throw new InvalidPropertyException(nameof(UserModel.Username), "White-spaces are not allowed.");
            }

            if (!ValidationFileInvalidCharacters.IsValid(item.Username))
            {
                throw new InvalidPropertyException(nameof(UserModel.Username), "Invalid characters found or system reserved name.");
            }

            // The entity is built fresh from the request and not loaded, so it replaces the stored
            // row's values rather than merging with them.
            var entity = UserDTOToEntity(item);

            using ( var cx = GetDbNonProxyContext())
            {
                // The user's own Id is excluded so that keeping the same username passes.
                var userExists = await cx.UsersMember.Where(a => a.Username == item.Username && a.Id != item.Id).AnyAsync();
                if (userExists)
                {
                    throw new NonUniqueEntityValueException(nameof(UserModel.Username), item.Username, typeof(UserModelUpdate));
                }

                // Unlike create, an empty email also skips the uniqueness check; the own Id is
                // excluded as for the username.
                if (!string.IsNullOrEmpty(item.Email))
                {
                    var emailExists = await cx.UsersMember.Where(a => a.Email == item.Email && a.Id != item.Id).AnyAsync();
                    if (emailExists)
                    {
                        throw new NonUniqueEntityValueException(nameof(UserModel.Email), item.Email, typeof(UserModelUpdate));
                    }
                }

                var userGroup = await cx.UserGroups.Where(a => a.Id == item.UserGroupId).FirstOrDefaultAsync();
                if (userGroup == null)
                {
                    throw new EntityNotFoundException(item.UserGroupId, typeof(UserGroupModel));
                }

                if (userGroup.Options.HasFlag(UserGroupOptionType.UserGroupGuestType))
                    throw new UserGroupException(UserGroupExceptionErrorCode.GuestNotEligable);

                // Attaching as Modified marks every mapped property as changed, so all fields from
                // the request overwrite the stored values.
                cx.Entry(entity).State = EntityState.Modified;

                if (!string.IsNullOrEmpty(item.Password))
                {
                    // The existing credential is loaded only when a new password is supplied;
                    // otherwise it is left untouched.
                    await cx.Entry(entity).Reference(a => a.UserCredential).LoadAsync();

                    var salt = cx.GetNewSalt();
                    var password = cx.GetHashedPassword(item.Password, salt);

                    entity.UserCredential.Salt = salt;
                    entity.UserCredential.Password = password;
                }

                // UserDTOToEntity leaves Guid at its default, so without this exclusion the save
                // would overwrite the stored Guid with that default.
                cx.Entry(entity).Property(a => a.Guid).IsModified = false; // A guid não deve ser editada.

                await cx.SaveChangesAsync();

                return new UpdateResult();
            }
        }

        public async Task<DeleteResult> DeleteUserAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var q2 = cx.UsersMember.Where(a => a.Id == id);

                var user = await q2.FirstOrDefaultAsync();
                if (user == null)
                {
                    throw new EntityNotFoundException(id, typeof(UserModel));
                }

                // The row is kept and only flagged; the lookup above does not test IsDeleted, so
                // deleting the same id again succeeds.
                user.IsDeleted = true;

                await cx.SaveChangesAsync();

                return new DeleteResult();
            }
        }


        // User Attributes

        public async Task<IEnumerable<UserAttributeModel>> GetUserAttributesAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                // The attributes are loaded together with the user by Include; an unknown id
                // throws.
                var q = cx.Users.Include(a => a.Attributes).Where(a => a.Id == id);

                var user = await q.FirstOrDefaultAsync();
                if (user == null)
                {
                    throw new EntityNotFoundException(id, typeof(UserModel));
                }

                // Select is deferred but runs over the list already loaded by Include, so
                // enumerating it after the context is disposed needs no further query.
                var result = user.Attributes.Select(a => new UserAttributeModel()
                {
                    Id = a.Id,
                    UserId = a.UserId,
                    AttributeId = a.AttributeId,
                    Value = a.Value,
                });

                return result;
            }
        }


    }
}
