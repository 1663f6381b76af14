/*
 * Provides the service's user-related data operations: user attributes, notes, picture, agreement
 * acceptance, usage time levels and credit limits, plus server variables. Each public method opens
 * its own database context in a using block and disposes it on return, so no context or tracked
 * entity is shared between calls. Write methods check the referenced rows first, change tracked
 * entities and save at most once. Missing rows raise EntityNotFoundException and a repeated
 * attribute on a user raises EntityAlreadyReferencedException. Variables are converted between the
 * entity's Scope flags and the model's three availability booleans by two private helpers.
 */
using Gizmo;
using System;
using System.Web;
using System.Linq;
using System.Threading;
using Gizmo.DAL.Entities;
using Microsoft.EntityFrameworkCore;
using Gizmo.Web.Api.Models;
using Gizmo.Web.Api.Models.Abstractions;


using SharedLib;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using System.ComponentModel.Composition;
using System.Collections.Generic;
using System.Threading.Tasks;
using Gizmo.Server.Services;
using Microsoft.Extensions.DependencyInjection;
using Gizmo.Server.Exceptions;

namespace ServerService
{
    public partial class Service
    {

        /// <summary>
        /// Adds one attribute value to a user after three checks, in this order: the user exists,
        /// the user does not already hold that attribute, and the attribute exists.
        /// </summary>
        public async Task<CreateResult> CreateUserAttributeAsync(int id, UserAttributeModelCreate item)
        {
            using (var cx = GetDbNonProxyContext())
            {
                // The user's attributes are loaded with the user so the duplicate check below can
                // run against them in memory.
                var foundUser = await cx.Users.Include(a => a.Attributes).Where(a => a.Id == id).FirstOrDefaultAsync();
                if (foundUser == null)
                {
                    throw new EntityNotFoundException(id, typeof(UserModel));
                }
                // A user may hold each attribute only once. For example, if user 5 already has
                // attribute 3, a second create for attribute 3 throws before anything is inserted.
                if (foundUser.Attributes.Where(a => a.AttributeId == item.AttributeId).Count() > 0)
                {
                    throw new EntityAlreadyReferencedException<AttributeModel, UserModel>(item.AttributeId, id);
                }
                // Only existence matters here, so AnyAsync answers without loading the attribute
                // row.
                var foundAttribute = await cx.Attributes.Where(a => a.Id == item.AttributeId).AnyAsync();
                if (!foundAttribute)
                {
                    throw new EntityNotFoundException(item.AttributeId, typeof(AttributeModel));
                }

                var userAttributeEntity = new UserAttribute();
                userAttributeEntity.UserId = id;
                userAttributeEntity.AttributeId = item.AttributeId;
                userAttributeEntity.Value = item.Value;
                
                cx.UserAttribute.Add(userAttributeEntity);

                await cx.SaveChangesAsync();
                // The Id is read after SaveChangesAsync, so a key generated by the store has
                // already been written back to the entity.
                return new CreateResult() { Id = userAttributeEntity.Id };
            }
        }
        /// <summary>
        /// Finds the row by its own Id. The target user and attribute are checked only when either
        /// of them differs from what is stored; when both match, the checks are skipped.
        /// </summary>
        public async Task<UpdateResult> UpdateUserAttributeAsync(UserAttributeModelUpdate item)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var entity = await cx.UserAttribute.Where(a => a.Id == item.Id).FirstOrDefaultAsync();
                if (entity == null)
                {
                    throw new EntityNotFoundException(item.Id, typeof(UserAttributeModel));
                }
                if(entity.UserId != item.UserId || entity.AttributeId != item.AttributeId)
                {
                    // The target user is loaded with its attributes so the duplicate check runs
                    // against the user the row will belong to after the update.
                    var newUser = await cx.Users.Include(a => a.Attributes).Where(a => a.Id == item.UserId).FirstOrDefaultAsync();
                    if(entity.UserId != item.UserId && newUser == null)
                    {
                        throw new EntityNotFoundException(item.UserId, typeof(UserModel));
                    }
                    if (newUser.Attributes.Where(a => a.AttributeId == item.AttributeId).Count() > 0)
                    {
                        throw new EntityAlreadyReferencedException<AttributeModel, UserModel>(item.AttributeId, item.UserId);
                    }
                    // The attribute table is queried only when the attribute id itself changes.
                    // Moving a row to another user with the same attribute skips this lookup.
                    if(entity.AttributeId != item.AttributeId)
                    {
                        var newAttribute = await cx.Attributes.Where(a => a.Id == item.AttributeId).AnyAsync();
                        if (!newAttribute)
                        {
                            throw new EntityNotFoundException(item.AttributeId, typeof(AttributeModel));
                        }
                    }
                }

                // All three fields are overwritten from the model, so a caller changing only Value
                // must still send the current UserId and AttributeId.
                entity.UserId = item.UserId;
                entity.AttributeId = item.AttributeId;
                entity.Value = item.Value;
                await cx.SaveChangesAsync();
                return new UpdateResult();
            }
        }
        /// <summary>
        /// Both ids must match, so an attribute row that belongs to another user is reported as not
        /// found and is not deleted.
        /// </summary>
        public async Task<DeleteResult> DeleteUserAttributeAsync(int id, int userAttributeId)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var entity = await cx.UserAttribute.Where(a => a.UserId == id && a.Id == userAttributeId).FirstOrDefaultAsync();
                if (entity == null)
                {
                    throw new EntityNotFoundException(userAttributeId, typeof(UserAttributeModel));
                }
                cx.UserAttribute.Remove(entity);
                await cx.SaveChangesAsync();
                return new DeleteResult();
            }
        }


        public async Task<PagedList<UserNoteModel>> GetUserNotesAsync(int id, UserNotesFilter filter)
        {
            using (var cx = GetDbNonProxyContext())
            {
                // Paging is applied to the note query, so only the requested page is read from
                // the database.
                var userNote = await cx.UserNotes.Where(a => a.UserId == id).PaginateAsync<UserNote, UserNoteModel>(filter);
                // The paged entities are mapped to models in memory, with the entity's Sevirity
                // property feeding the model's Severity. The cursors are copied unchanged so the
                // caller can request the neighbouring pages.
                return new PagedList<UserNoteModel>(userNote.Data.Select(a => new UserNoteModel() { Id = a.Id, Text = a.Text, Severity = a.Sevirity }).ToList())
                {
                    PrevCursor = userNote.PrevCursor,
                    NextCursor = userNote.NextCursor
                };
            }
        }
        public async Task<UserNoteModel> GetUserNoteByIdAsync(int id, int userNoteId)
        {
            using (var cx = GetDbNonProxyContext())
            {
                // Filtering on both ids and projecting inside the query reads only this note's
                // three fields. A note owned by another user yields null and so raises the
                // not-found error.
                var userNote = await cx
                    .UserNotes
                    .Where(a => a.UserId == id && a.Id == userNoteId)
                    .Select(a => new UserNoteModel() { Id = a.Id, Text = a.Text, Severity = a.Sevirity })
                    .FirstOrDefaultAsync();

                if (userNote == null)
                {
                    throw new EntityNotFoundException(userNoteId, typeof(UserNoteModel));
                }
                return userNote;
            }
        }
        public async Task<CreateResult> CreateUserNoteAsync(int id, UserNoteModelCreate userNote)
        {
            using (var cx = GetDbNonProxyContext())
            {
                // The new note is added through the user's loaded Notes collection, and its UserId
                // is also set explicitly.
                var user = await cx.Users.Include(a => a.Notes).Where(a => a.Id == id).FirstOrDefaultAsync();
                if (user == null)
                {
                    throw new EntityNotFoundException(id, typeof(UserModel));
                }
                var userNoteEntity = new UserNote() { Text = userNote.Text, Sevirity = userNote.Severity };
                userNoteEntity.UserId = id;
                user.Notes.Add(userNoteEntity);
                await cx.SaveChangesAsync();
                return new CreateResult() { Id = userNoteEntity.Id };
            }
        }
        public async Task<UpdateResult> UpdateUserNoteAsync(UserNoteModelUpdate userNote)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var foundUserNote = await cx.UserNotes.Where(a => a.Id == userNote.Id).FirstOrDefaultAsync();
                if (foundUserNote == null)
                {
                    throw new EntityNotFoundException(userNote.Id, typeof(UserNoteModel));
                }
                // The new owner's existence is checked only when the note moves to a different
                // user.
                if (foundUserNote.UserId != userNote.UserId)
                {
                    var newUser = await cx.Users.AnyAsync(a => a.Id == userNote.UserId);
                    if(!newUser)
                        throw new EntityNotFoundException(userNote.UserId, typeof(UserModel));
                }
                foundUserNote.UserId = userNote.UserId;
                foundUserNote.Note = userNote.Note;
                foundUserNote.CreatedDate = userNote.CreatedDate;
                foundUserNote.CreatedByUserId = userNote.CreatedByUserId;
                await cx.SaveChangesAsync();
                return new UpdateResult();
            }
        }
        public async Task<DeleteResult> DeleteUserNoteAsync(int id, int userNoteId)
        {
            using (var cx = GetDbNonProxyContext())
            {
                // As with attributes, the note must belong to the given user or it is reported as
                // not found.
                var userNote = await cx.UserNotes.Where(a => a.UserId == id && a.Id == userNoteId).FirstOrDefaultAsync();
                if (userNote == null)
                {
                    throw new EntityNotFoundException(userNoteId, typeof(UserNoteModel));
                }
                cx.UserNotes.Remove(userNote);
                await cx.SaveChangesAsync();
                return new DeleteResult();
            }
        }

        public async Task<UserModelPicture> GetUserPictureAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                // The picture row is loaded with the user. A user with no picture returns a model
                // with a null Picture, while a missing user throws.
                var entity = await cx.Users.Include(a => a.UserPicture).Where(a => a.Id == id).FirstOrDefaultAsync();
                if (entity == null)
                {
                    throw new EntityNotFoundException(id, typeof(UserModel));
                }

                return new UserModelPicture() { Picture = entity.UserPicture?.Picture };
            }
        }

        public async Task<UpdateResult> UpdateUserPictureAsync(int id, UserModelPicture userPicture)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var foundUser = await cx.Users.Include(a => a.UserPicture).Where(a => a.Id == id).FirstOrDefaultAsync();
                if (foundUser == null)
                {
                    throw new EntityNotFoundException(id, typeof(UserModel));
                }
                // The first update creates the picture row and later updates overwrite it. The
                // value is stored as given, including null.
                if (foundUser.UserPicture == null)
                {
                    foundUser.UserPicture = new UserPicture();
                }
                foundUser.UserPicture.Picture = userPicture.Picture;
                await cx.SaveChangesAsync();
                return new UpdateResult();
            }
        }

        /// <summary>
        /// Returns one state entry for each agreement linked to at least one of the user's groups.
        /// Each entry says whether the user has accepted or rejected that agreement.
        /// </summary>
        public async Task<List<UserAgreementModelState>> GetUserAgreementStatesAsync(int userId, CancellationToken ct = default)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var user = await cx.DemandFindAsync<UserMember, UserModel>(userId, ct);
                // The group ids come from the member rows with this user's id. Because the next
                // query runs over agreements, an agreement tied to several of those groups still
                // appears once.
                var userUserGrouops = await cx.UsersMember.Where(a => a.Id == userId).ToListAsync(ct);
                var userGroupIds = userUserGrouops.Select(a => a.UserGroupId).ToArray();
                // IsMandatory is true exactly when the IsRejectable flag is clear. Options is
                // passed on as its raw integer value.
                var agreements = await cx.UserAgreements.Where(a => a.UserGroups.Any(b => userGroupIds.Contains(b.Id))).Select(a => new { a.Id, DisplayName = a.Name, Text = a.Agreement, IsMandatory = (a.Options & UserAgreementOptions.IsRejectable) == 0, Options = (int)a.Options }).ToListAsync(ct);
                var agreementIds = agreements.Select(a => a.Id).ToArray();
                // One query fetches every state row for these agreements, and each agreement is
                // matched in memory. An agreement without a state row comes back with both
                // IsAccepted and IsRejected false.
                var acceptedOnes = await cx.UserAgreementStates.Where(a => a.UserId == userId && agreementIds.Contains(a.UserAgreementId)).ToListAsync(ct);
                return agreements.Select(a => new UserAgreementModelState()
                {
                    Id = a.Id,
                    DisplayName = a.DisplayName,
                    IsMandatory = a.IsMandatory,
                    Options = a.Options,
                    Text = a.Text,
                    IsAccepted = acceptedOnes.Any(b => b.UserAgreementId == a.Id && b.AcceptState == UserAgreementAcceptState.Accepted),
                    IsRejected = acceptedOnes.Any(b => b.UserAgreementId == a.Id && b.AcceptState == UserAgreementAcceptState.Rejected)
                }).ToList();
            }
        }
        /// <summary>
        /// Records acceptance. The user's state row is created on the first answer and overwritten
        /// on later ones, so Reject followed by Accept leaves Accepted. For a read-only agreement
        /// nothing is written, but an UpdateResult is still returned.
        /// </summary>
        public async Task<UpdateResult> AcceptUserAgreementForUserAsync(int userAgreementId, int userId, CancellationToken ct = default)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var user = await cx.DemandFindAsync<UserMember, UserModel>(userId, ct);
                var userAgreement = await cx.DemandFindEntityAsync<UserAgreement, UserAgreementModel>(userAgreementId, ct);
                // When IsReadOnly is set, the state lookup and the save are both skipped.
                if (!userAgreement.Options.HasFlag(UserAgreementOptions.IsReadOnly)) {
                    var state = await cx.UserAgreementStates.Where(a => a.UserAgreementId == userAgreementId && a.UserId == userId).FirstOrDefaultAsync(ct);
                    if (state == null)
                    {
                        state = new UserAgreementState();
                        state.UserAgreementId = userAgreementId;
                        state.UserId = userId;
                        cx.UserAgreementStates.Add(state);
                    }
                    state.AcceptState = UserAgreementAcceptState.Accepted;
                
                    await cx.SaveChangesAsync(ct);
                }
                return new UpdateResult();
            }
        }
        /// <summary>
        /// Mirrors the accept method, storing Rejected in the same single state row for this user
        /// and agreement.
        /// </summary>
        public async Task<UpdateResult> RejectUserAgreementForUserAsync(int userAgreementId, int userId, CancellationToken ct = default)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var user = await cx.DemandFindAsync<UserMember, UserModel>(userId, ct);
                var userAgreement = await cx.DemandFindEntityAsync<UserAgreement, UserAgreementModel>(userAgreementId);
                if (!userAgreement.Options.HasFlag(UserAgreementOptions.IsReadOnly))
                {
                    var state = await cx.UserAgreementStates.Where(a => a.UserAgreementId == userAgreementId && a.UserId == userId).FirstOrDefaultAsync(ct);
                    if (state == null)
                    {
                        state = new UserAgreementState();
                        state.UserAgreementId = userAgreementId;
                        state.UserId = userId;
                        cx.UserAgreementStates.Add(state);
                    }
                    state.AcceptState = UserAgreementAcceptState.Rejected;
                    await cx.SaveChangesAsync(ct);
                }
                return new UpdateResult();
            }
        }

        /// <summary>
        /// The result comes entirely from UserUsageTimeLevelService, resolved from the service
        /// provider on each call, with all arguments and the token passed through.
        /// </summary>
        public async Task<IEnumerable<UserUsageTimeLevelModel>> GetUserUsageTimeLevelsAsync(int userId, int? hostGroupId, DateTime? startTime, CancellationToken cToken = default)
        {
            using var dbContext = GetDbNonProxyContext();
            var service = _serviceProvider.GetRequiredService<Gizmo.Server.Services.UserUsageTimeLevelService>();
            var ret = await service.GetAsync(userId, hostGroupId, startTime, cToken);
            return ret;            
        }

        /// <summary>
        /// Builds the credit limit view from the member row and its user group.
        /// </summary>
        public async Task<UserCreditLimitModel> GetUserCreditLimitAsync(int id, CancellationToken cToken = default)
        {
            using (var cx = GetDbNonProxyContext())
            {
                // The group is included because every field of the result is read from it.
                var foundUser = await cx.UsersMember.Include(a => a.UserGroup).Where(a => a.Id == id).FirstOrDefaultAsync();
                if (foundUser == null)
                {
                    throw new EntityNotFoundException(id, typeof(UserModel));
                }
                // Each credit type checks the Current flag before the CarriedForward flag, and the
                // first match wins. For example, a group with both sales flags set gets Current
                // for sales, and a group with neither gets NotLimited.
                return new UserCreditLimitModel()
                {
                    SalesCreditType = foundUser.UserGroup.CreditLimitOptions.HasFlag(CreditLimitOptionType.IsLimitedWithCreditForSales) ? CreditType.Current : foundUser.UserGroup.CreditLimitOptions.HasFlag(CreditLimitOptionType.IsLimitedWithCreditCarriedForwardForSales) ? CreditType.CarriedForward : CreditType.NotLimited,
                    TimeCreditType = foundUser.UserGroup.CreditLimitOptions.HasFlag(CreditLimitOptionType.IsLimitedWithCreditForTimeUsage)  ? CreditType.Current : foundUser.UserGroup.CreditLimitOptions.HasFlag(CreditLimitOptionType.IsLimitedWithCreditCarriedForwardForTimeUsage) ? CreditType.CarriedForward : CreditType.NotLimited,
                    CreditLimit = foundUser.UserGroup.CreditLimit,
                    IsTimeCreditEnabledByDefault = foundUser.UserGroup.IsNegativeBalanceAllowed,
                    IsUserTimeCreditEnabled = foundUser.IsNegativeBalanceAllowed == null ? foundUser.UserGroup.IsNegativeBalanceAllowed : foundUser.IsNegativeBalanceAllowed.GetValueOrDefault()
                }; 
            }
        }

        /// <summary>
        /// Each scope flag becomes one boolean. A Scope of Server|Manager gives AvailableInServer
        /// and AvailableInManager true and AvailableInClient false.
        /// </summary>
        private static VariableModel VariableEntityToDTO(Variable variable)
        {
            var model = new VariableModel() { Id = variable.Id };
            model.Name = variable.Name;
            model.Value = variable.Value;
            model.AvailableInServer = variable.Scope.HasFlag(ModuleScopes.Server);
            model.AvailableInClient = variable.Scope.HasFlag(ModuleScopes.Client);
            model.AvailableInManager = variable.Scope.HasFlag(ModuleScopes.Manager);
            return model;
        }

        /// <summary>
        /// Builds an entity from any variable model, and is the reverse of VariableEntityToDTO for
        /// the three scope flags.
        /// </summary>
        private static Variable VariableDTOToEntity(IVariableModel variable)
        {
            var entity = new Variable();
            // Only models that carry an int identifier set Id. Other models, such as a create
            // model without one, leave the entity's Id at its default.
            if (variable is IModelIntIdentifier identifier)
            {
                entity.Id = identifier.Id;
            }
            entity.Name = variable.Name;
            entity.Value = variable.Value;
            // The flags are OR'd onto Scope one at a time. For example, server and client both
            // true gives Server|Client.
            if (variable.AvailableInServer)
            {
                entity.Scope |= ModuleScopes.Server;
            }
            if (variable.AvailableInClient)
            {
                entity.Scope |= ModuleScopes.Client;
            }
            if (variable.AvailableInManager)
            {
                entity.Scope |= ModuleScopes.Manager;
            }
            return entity;
        }

        /// <summary>
        /// All variables are queried without a filter and paging is applied to that query. Only the
        /// rows of the requested page are converted to models.
        /// </summary>
        public async Task<PagedList<VariableModel>> GetVariablesAsync(VariablesFilter filter)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var query = cx.Variables.AsQueryable();
                var pagedVariables = await Pagination.PaginateAsync<Variable, VariableModel>(query, filter);
                var variables = new List<VariableModel>();
                foreach (var variable in pagedVariables.Data)
                {
                    variables.Add(VariableEntityToDTO(variable));
                }
                return new PagedList<VariableModel>(variables) { PrevCursor = pagedVariables.PrevCursor, NextCursor = pagedVariables.NextCursor };
            }
        }

        public async Task<VariableModel> GetVariableByIdAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var variable = await cx.Variables.Where(a => a.Id == id).FirstOrDefaultAsync();
                if (variable == null)
                {
                    throw new EntityNotFoundException(id, typeof(VariableModel));
                }
                return VariableEntityToDTO(variable);
            }
        }

        public async Task<CreateResult> CreateVariableAsync(VariableModelCreate item)
        {
            // The entity is built before the context opens because the conversion needs no
            // database access.
            var entity = VariableDTOToEntity(item);
            using (var cx = GetDbNonProxyContext())
            {
                cx.Variables.Add(entity);
                await cx.SaveChangesAsync();
                // As with the other creates, the Id is read after saving so any key generated by
                // the store is present.
                return new CreateResult() { Id = entity.Id };
            }
        }
    }
}
