/*
 * Reads and writes cash registers in the database, converting between Register entities and
 * register models with two mapping delegates. Each method opens its own non-proxy context and
 * disposes it before returning, so no tracked entities are shared between calls. List reads filter
 * the entity query, paginate it, and then map the page while keeping its cursors. Writes by id
 * call DemandFindAsync first, and create and update also reject a MAC address that is already in
 * use. Deletion is soft: it only sets IsDeleted, UnDeleteAsync clears it, and CurrentAsync looks
 * up the register of the current shift.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using Gizmo.Web.Api.Models.Abstractions;
using ServerService;
using System;
using System.Data;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    [Microsoft.Extensions.DependencyInjection.Register(typeof(IRegisterService))]
    public sealed class RegisterService : IRegisterService
    {
        private readonly IGizmoDbContextProviderConcrete _dbContextProvider;
        private readonly IShiftRequirementService _requirementService;
        /// <summary>
        /// Maps an entity to a model by copying every listed column, including IsDeleted, so
        /// callers can tell soft-deleted registers apart.
        /// </summary>
        private readonly Func<Register, RegisterModel> _modelMap = e => new RegisterModel
        {
            Id = e.Id,
            IdleTimeout = e.IdleTimeout,
            MacAddress = e.MacAddress,
            Name = e.Name,
            Number = e.Number,
            StartCash = e.StartCash,
            IsDeleted = e.IsDeleted
        };

        /// <summary>
        /// The Id is taken only from models that implement IModelIntIdentifier, otherwise it is 0,
        /// the default key of a new entity. IsDeleted is not copied, so a mapped entity keeps its
        /// default of false.
        /// </summary>
        private readonly Func<IRegisterModel, Register> _entityMap = m => new Register
        {
            Id = (m as IModelIntIdentifier)?.Id ?? 0,
            StartCash = m.StartCash,
            Number = m.Number,
            Name = m.Name,
            IdleTimeout = m.IdleTimeout,
            MacAddress = m.MacAddress
        };

        public RegisterService(IGizmoDbContextProviderConcrete dbContextProvider, IShiftRequirementService requirementService)
        {
            _dbContextProvider = dbContextProvider;
            _requirementService = requirementService;
        }

        public async Task<PagedList<RegisterModel>> GetAsync(RegistersFilter filter, CancellationToken cancellationToken = default)
        {
            using (var dbContext = _dbContextProvider.GetDbNonProxyContext())
            {
                var query = dbContext.Registers.AsQueryable();
                // With no IsDeleted value in the filter, both deleted and active registers are
                // returned.
                if (filter.IsDeleted.HasValue)
                {
                    query = query.Where(e => e.IsDeleted == filter.IsDeleted);
                }

                // Paging is applied to the entity query, and only the returned page is mapped to
                // models.
                var pagedList = await query.PaginateAsync<Register, RegisterModel>(filter, cancellationToken);
                var mapped = pagedList.Data.Select(e => _modelMap(e));
                return new PagedList<RegisterModel>(mapped)
                {
                    NextCursor = pagedList.NextCursor,
                    PrevCursor = pagedList.PrevCursor
                };
            }
        }

        public async Task<PagedList<RegisterModel>> GetAsync(int operatorId, int branchId, OperatorRegisterFilter filter, CancellationToken cancellationToken = default)
        {
            using (var dbContext = _dbContextProvider.GetDbNonProxyContext())
            {
                var query = dbContext.Registers.AsQueryable();
                // This overload always leaves out soft-deleted registers, whatever the filter
                // holds.
                query = query.Where(e => e.IsDeleted == false);

                var pagedList = await query.PaginateAsync<Register, RegisterModel>(filter, cancellationToken);
                var mapped = pagedList.Data.Select(e => _modelMap(e));
                return new PagedList<RegisterModel>(mapped)
                {
                    NextCursor = pagedList.NextCursor,
                    PrevCursor = pagedList.PrevCursor
                };
            }
        }

        public async Task<RegisterModel> GetAsync(int id, CancellationToken cancellationToken = default)
        {
            using (var cx = _dbContextProvider.GetDbNonProxyContext())
            {
                await cx.DemandFindAsync<Register, RegisterModel>(id, cancellationToken);
                // SingleAsync throws if no row or more than one row matches the id.
                return _modelMap(await cx.Registers.Where(e => e.Id == id).SingleAsync(cancellationToken));
            }
        }

        public async Task<CreateResult> CreateAsync(RegisterModelCreate item, CancellationToken cancellationToken = default)
        {
            var entity = _entityMap(item);
            using (var cx = _dbContextProvider.GetDbNonProxyContext())
            {
                // The check has no IsDeleted condition, so a soft-deleted register still holds its
                // MAC address against new ones.
                if (await cx.Registers.AnyAsync(a => a.MacAddress == item.MacAddress))
                {
                    throw new NonUniqueEntityValueException(nameof(Register.MacAddress), item.MacAddress, typeof(RegisterModelCreate));
                }

                cx.Registers.Add(entity);
                await cx.SaveChangesAsync(cancellationToken);
                // entity.Id is read after saving, because the key is written back onto the entity
                // during SaveChangesAsync.
                return new CreateResult
                {
                    Id = entity.Id,
                };
            }
        }

        public async Task<UpdateResult> UpdateAsync(RegisterModelUpdate item, CancellationToken cancellationToken = default)
        {
            var entity = _entityMap(item);
            using (var cx = _dbContextProvider.GetDbNonProxyContext())
            {
                await cx.DemandFindAsync<Register, RegisterModel>(item.Id, cancellationToken);
                // The register's own row is excluded, so an update may keep its current MAC
                // address but may not take one held by any other register.
                if (await cx.Registers.AnyAsync(a => a.MacAddress == item.MacAddress && a.Id != item.Id))
                {
                    throw new NonUniqueEntityValueException(
                        nameof(Register.MacAddress),
                        item.MacAddress,
                        typeof(RegisterModelUpdate)
                        );
                }
                // Marking the mapped entity Modified writes the mapped columns from the model.
                // IsDeleted is not set by the entity map, so it is excluded, and an update
                // keeps the deleted flag as it is.
                cx.Entry(entity).State = EntityState.Modified;
                cx.Entry(entity).Property(e => e.IsDeleted).IsModified = false;
                await cx.SaveChangesAsync(cancellationToken);
                return UpdateResult.Default;
            }
        }

        public async Task<DeleteResult> DeleteAsync(int id, CancellationToken cancellationToken = default)
        {
            using (var cx = _dbContextProvider.GetDbNonProxyContext())
            {
                await cx.DemandFindAsync<Register, RegisterModel>(id, cancellationToken);
                // A stub holding only the key and the flag is attached instead of loading the row.
                // For example, DeleteAsync(5) marks only IsDeleted as modified, so the save writes
                // IsDeleted = true for register 5 and leaves its other columns as they are.
                var entity = new Register
                {
                    Id = id,
                    IsDeleted = true
                };
                cx.Registers.Attach(entity);
                cx.Entry(entity).Property(e => e.IsDeleted).IsModified = true;
                await cx.SaveChangesAsync(cancellationToken);
                return DeleteResult.Default;
            }
        }

        public async Task<RegisterModel> CurrentAsync(CancellationToken cancellationToken = default)
        {
            // A null id means the shift requirement service gave no current register, and the
            // method then returns null instead of calling GetAsync.
            var registerId = await _requirementService.ShiftRegisterCurrentAsync(cancellationToken);
            if (registerId is null)
            {
                return null;
            }
            var registerModel = await GetAsync(registerId.Value, cancellationToken);
            return registerModel;
        }

        public async Task<UpdateResult> UnDeleteAsync(int id, CancellationToken cancellationToken = default)
        {
            using (var cx = _dbContextProvider.GetDbNonProxyContext())
            {
                await cx.DemandFindAsync<Register, RegisterModel>(id, cancellationToken);
                // Mirrors DeleteAsync with the flag set to false, so only the IsDeleted column of
                // the existing row is written back.
                var entity = new Register
                {
                    Id = id,
                    IsDeleted = false
                };
                cx.Registers.Attach(entity);
                cx.Entry(entity).Property(e => e.IsDeleted).IsModified = true;
                await cx.SaveChangesAsync(cancellationToken);
                return UpdateResult.Default;
            }
        }
    }
}
