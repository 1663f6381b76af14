/*
 * Serves the reservation, time-sale preset, money-sale preset, stock-transaction and
 * register-transaction endpoints by mapping between API models and database entities. Each public
 * method opens its own context with GetDbNonProxyContext and disposes it when the method ends, so
 * no tracked state carries over between calls. Reads build a query, optionally narrow it with
 * filter values, page it with PaginateAsync and convert each entity through a private EntityToDTO
 * mapper. Writes go the other way: a DTOToEntity mapper builds a detached entity, which is then
 * added, marked modified or removed before SaveChangesAsync.
 */
#pragma warning disable VSTHRD200 // Use "Async" suffix for async methods

using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Shared;
using Gizmo.Web.Api.Models;
using Gizmo.Web.Api.Models.Abstractions;
using IntegrationLib;
using Microsoft.Extensions.Hosting;
using SharedLib;
using SharedLib.Dispatcher;
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;

namespace ServerService
{
    public partial class Service :
        IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Returns the Id read from the entity after SaveChangesAsync, so any key filled in during
        /// the insert is what the caller receives.
        /// </summary>
        public async Task<CreateResult> CreateRegisterTransactionAsync(RegisterTransactionModelCreate item)
        {
            RegisterTransaction entity = RegisterTransactionDTOToEntity(item);

            using var cx = GetDbNonProxyContext();
            cx.RegisterTransactions.Add(entity);
            await cx.SaveChangesAsync();

            return new CreateResult { Id = entity.Id };
        }

        /// <summary>
        /// Copies the Hosts and Users link rows as id-only items; both callers Include those
        /// navigations so the lists reflect the stored links.
        /// </summary>
        private static ReservationModel ReservationEntityToDTO(Reservation reservation) => new ReservationModel
        {
            Id = reservation.Id,
            Date = reservation.Date,
            UserId = reservation.UserId,
            Duration = reservation.Duration,
            ContactPhone = reservation.ContactPhone,
            ContactEmail = reservation.ContactEmail,
            Note = reservation.Note,
            Pin = reservation.Pin,
            Status = reservation.Status,
            Hosts = reservation.Hosts.Select(a => new ReservationModelHost() { HostId = a.HostId }).ToList(),
            Users = reservation.Users.Select(a => new ReservationModelUser() { UserId = a.UserId }).ToList()
        };

        /// <summary>
        /// Builds a detached entity from either a create or an update model; it is never attached
        /// here, so the caller decides whether it is inserted or updated.
        /// </summary>
        private static Reservation ReservationDTOToEntity(IReservationModel reservation)
        {
            var retVal = new Reservation();

            // Only models that carry an id set it, so a create model leaves Id at its default for
            // the insert.
            if (reservation is IModelIntIdentifier modelIntIdentifier) retVal.Id = modelIntIdentifier.Id;
            retVal.Date = reservation.Date;
            retVal.UserId = reservation.UserId;
            retVal.Duration = reservation.Duration;
            retVal.ContactPhone = reservation.ContactPhone;
            retVal.ContactEmail = reservation.ContactEmail;
            retVal.Note = reservation.Note;
            retVal.Pin = reservation.Pin;
            retVal.Status = reservation.Status;
            // A null Hosts or Users collection on the model is treated as empty, so the entity
            // simply gets no links instead of a null reference failure.
            retVal.Hosts.UnionWith(reservation.Hosts?.Select((host) => new ReservationHost() { HostId = host.HostId }) ?? Enumerable.Empty<ReservationHost>());
            retVal.Users.UnionWith(reservation.Users?.Select((user) => new ReservationUser() { UserId = user.UserId }) ?? Enumerable.Empty<ReservationUser>());

            return retVal;
        }

        public async Task<PagedList<ReservationModel>> GetReservationsAsync(ReservationsFilter filter)
        {
            using var cx = GetDbNonProxyContext();
            IQueryable<Reservation> items = cx.Reservations
                .Include(a => a.Hosts)
                .Include(a => a.Users);

            // Matches a user through the reservation's Users link rows, not through the
            // reservation's own UserId field.
            if (filter.UserId != null) items = items.Where(a => a.Users.Any(b => b.UserId == filter.UserId));

            if (filter.Date != null)
            {
                DateTime dateFrom;
                // When the requested date is today by the local clock, the lower bound comes from
                // FirstHourOfDay; any other date starts at midnight of that date.
                if (filter.Date.Value.Day == DateTime.Now.Day && filter.Date.Value.Month == DateTime.Now.Month && filter.Date.Value.Year == DateTime.Now.Year)
                    dateFrom = HelperMethods.FirstHourOfDay(filter.Date.Value);
                else
                    dateFrom = filter.Date.Value.Date;
                var dateTo = HelperMethods.LastHourOfDay(filter.Date.Value);

                // Both bounds are inclusive, so a reservation exactly at dateFrom or dateTo is
                // returned.
                items = items.Where(a => a.Date >= dateFrom && a.Date <= dateTo);
            }

            if (filter.Status != null) items = items.Where(a => a.Status == filter.Status);

            // A null Hosts list skips this filter, but an empty non-null list matches no
            // reservation, since Any over an empty Contains is false.
            if (filter.Hosts != null) items = items.Where(a => a.Hosts.Any(b => filter.Hosts.Contains(b.HostId)));
 
            // Keeps only reservations whose Pin is null or empty.
            if (filter.HideReservationsWithPin) items = items.Where(a => string.IsNullOrEmpty(a.Pin));

            // The local function runs here, before the using scope ends, so the query still has a
            // live context when it executes.
            return prepareResult();

            PagedList<ReservationModel> prepareResult()
            {
                // Pages the fully filtered query using the cursor and size settings carried by the
                // filter, waiting for the result before mapping.
                var pagedItems = items.PaginateAsync<Gizmo.DAL.Entities.Reservation, ReservationModel>(filter).GetAwaiter().GetResult();

                // Data is materialised with ToList first, so the mapping runs in memory and not
                // inside the database query.
                var reservations = pagedItems.Data.ToList().Select(ReservationEntityToDTO).ToList();
                var pagedReservations = new PagedList<ReservationModel>(reservations)
                {
                    PrevCursor = pagedItems.PrevCursor,
                    NextCursor = pagedItems.NextCursor
                };

                return pagedReservations;
            }
        }

        public async Task<ReservationModel> GetReservationByIdAsync(int id)
        {
            using var cx = GetDbNonProxyContext();
            // Hosts and Users are included so the mapped model carries its link lists; a missing
            // id raises EntityNotFoundException instead of returning null.
            var reservation = await cx.Reservations.Include(a => a.Hosts).Include(a => a.Users).Where(a => a.Id == id).FirstOrDefaultAsync() ?? throw new EntityNotFoundException(id, typeof(ReservationModel));

            return ReservationEntityToDTO(reservation);
        }

        public async Task<CreateResult> CreateReservationAsync(ReservationModelCreate item)
        {
            var entity = ReservationDTOToEntity(item);
            // The returned Id is whatever the entity holds once ReservationAddAsync has finished
            // with it.
            await ReservationAddAsync(entity);

            return new CreateResult { Id = entity.Id };
        }

        public async Task<UpdateResult> UpdateReservationAsync(ReservationModelUpdate item)
        {
            // The entity takes its Id from the update model, which identifies the row
            // ReservationUpdateAsync works on.
            var reservation = ReservationDTOToEntity(item);
            await ReservationUpdateAsync(reservation);

            return new UpdateResult();
        }

        public async Task<DeleteResult> DeleteReservationAsync(int id)
        {
            using var cx = GetDbNonProxyContext();
            // The existence check turns an unknown id into EntityNotFoundException rather than a
            // save that deletes no row.
            var exists = await cx.Reservations.Where(a => a.Id == id).AnyAsync();
            if (!exists) throw new EntityNotFoundException(id, typeof(ReservationModel));

            // Attaches an id-only stub marked Deleted, so the row is removed without loading its
            // columns or links.
            cx.Entry(new Reservation { Id = id }).State = EntityState.Deleted;
            await cx.SaveChangesAsync();

            return new DeleteResult();
        }

        private TimeSalePresetModel TimeSalePresetEntityToDTO(PresetTimeSale timeSalePreset) => new TimeSalePresetModel
        {
            Id = timeSalePreset.Id,
            Value = timeSalePreset.Value,
            DisplayOrder = timeSalePreset.DisplayOrder
        };

        private PresetTimeSale TimeSalePresetDTOToEntity(ITimeSalePresetModel timeSalePreset)
        {
            var retVal = new PresetTimeSale();

            // Create models leave Id at its default; update models carry the id of the row to
            // overwrite.
            if (timeSalePreset is IModelIntIdentifier modelIntIdentifier) retVal.Id = modelIntIdentifier.Id;
            retVal.Value = timeSalePreset.Value;
            retVal.DisplayOrder = timeSalePreset.DisplayOrder;

            return retVal;
        }

        public async Task<PagedList<TimeSalePresetModel>> GetTimeSalePresetsAsync(TimeSalePresetsFilter filter)
        {
            using var cx = GetDbNonProxyContext();
            var items = cx.PresetTimeSale.AsQueryable();
            // No filtering is applied, so paging runs over every time-sale preset.
            var pagedItems = await items.PaginateAsync<PresetTimeSale, TimeSalePresetModel>(filter);

            var timeSalePresets = new List<TimeSalePresetModel>();
            foreach (var timeSalePreset in pagedItems.Data)
            {
                timeSalePresets.Add(TimeSalePresetEntityToDTO(timeSalePreset));
            }
            var pagedTimeSalePresets = new PagedList<TimeSalePresetModel>(timeSalePresets)
            {
                PrevCursor = pagedItems.PrevCursor,
                NextCursor = pagedItems.NextCursor
            };

            return pagedTimeSalePresets;
        }


        public async Task<TimeSalePresetModel> GetTimeSalePresetByIdAsync(int id)
        {
            using var cx = GetDbNonProxyContext();
            // A missing id raises EntityNotFoundException rather than returning null.
            var timeSalePreset = await cx.PresetTimeSale.Where(a => a.Id == id).FirstOrDefaultAsync() ?? throw new EntityNotFoundException(id, typeof(TimeSalePresetModel));

            return TimeSalePresetEntityToDTO(timeSalePreset);
        }

        public async Task<CreateResult> CreateTimeSalePresetAsync(TimeSalePresetModelCreate item)
        {
            var entity = TimeSalePresetDTOToEntity(item);
            using var cx = GetDbNonProxyContext();
            cx.PresetTimeSale.Add(entity);
            await cx.SaveChangesAsync();

            return new CreateResult { Id = entity.Id };
        }

        public async Task<UpdateResult> UpdateTimeSalePresetAsync(TimeSalePresetModelUpdate item)
        {
            var timeSalePreset = TimeSalePresetDTOToEntity(item);
            using var cx = GetDbNonProxyContext();
            // Marking the detached entity Modified writes every mapped column from the model
            // without reading the row first, so fields the model leaves at defaults overwrite
            // stored values.
            cx.Entry(timeSalePreset).State = EntityState.Modified;
            await cx.SaveChangesAsync();

            return new UpdateResult();
        }

        public async Task<DeleteResult> DeleteTimeSalePresetAsync(int id)
        {
            using var cx = GetDbNonProxyContext();
            // Loads the row before removing it, so an unknown id surfaces as
            // EntityNotFoundException.
            var item = await cx.PresetTimeSale.Where(a => a.Id == id).FirstOrDefaultAsync() ?? throw new EntityNotFoundException(id, typeof(TimeSalePresetModel));

            cx.PresetTimeSale.Remove(item);
            await cx.SaveChangesAsync();

            return new DeleteResult();
        }

        private static MoneySalePresetModel MoneySalePresetEntityToDTO(PresetTimeSaleMoney moneySalePreset) => new MoneySalePresetModel
        {
            Id = moneySalePreset.Id,
            Value = moneySalePreset.Value,
            DisplayOrder = moneySalePreset.DisplayOrder
        };

        private static PresetTimeSaleMoney MoneySalePresetDTOToEntity(IMoneySalePresetModel moneySalePreset)
        {
            var retVal = new PresetTimeSaleMoney();

            // Same rule as the time-sale mapper: only models carrying an id copy it onto the
            // entity.
            if (moneySalePreset is IModelIntIdentifier modelIntIdentifier) retVal.Id = modelIntIdentifier.Id;
            retVal.Value = moneySalePreset.Value;
            retVal.DisplayOrder = moneySalePreset.DisplayOrder;

            return retVal;
        }

        public async Task<PagedList<MoneySalePresetModel>> GetMoneySalePresetsAsync(MoneySalePresetsFilter filter)
        {
            using var cx = GetDbNonProxyContext();
            var items = cx.PresetTimeSaleMoney.AsQueryable();
            // Pages every money-sale preset; the filter supplies only paging settings here.
            var pagedItems = await items.PaginateAsync<PresetTimeSaleMoney, MoneySalePresetModel>(filter);

            var moneySalePresets = new List<MoneySalePresetModel>();
            foreach (var moneySalePreset in pagedItems.Data)
            {
                moneySalePresets.Add(MoneySalePresetEntityToDTO(moneySalePreset));
            }
            var pagedMoneySalePresets = new PagedList<MoneySalePresetModel>(moneySalePresets)
            {
                PrevCursor = pagedItems.PrevCursor,
                NextCursor = pagedItems.NextCursor
            };

            return pagedMoneySalePresets;
        }

        public async Task<MoneySalePresetModel> GetMoneySalePresetByIdAsync(int id)
        {
            using var cx = GetDbNonProxyContext();
            // A missing id raises EntityNotFoundException rather than returning null.
            var moneySalePreset = await cx.PresetTimeSaleMoney.Where(a => a.Id == id).FirstOrDefaultAsync() ?? throw new EntityNotFoundException(id, typeof(MoneySalePresetModel));

            return MoneySalePresetEntityToDTO(moneySalePreset);
        }

        public async Task<CreateResult> CreateMoneySalePresetAsync(MoneySalePresetModelCreate item)
        {
            var entity = MoneySalePresetDTOToEntity(item);
            using var cx = GetDbNonProxyContext();
            cx.PresetTimeSaleMoney.Add(entity);
            await cx.SaveChangesAsync();

            // The Id is read after the save, so the caller receives the key stored for the new
            // row.
            return new CreateResult { Id = entity.Id };
        }

        public async Task<UpdateResult> UpdateMoneySalePresetAsync(MoneySalePresetModelUpdate item)
        {
            var moneySalePreset = MoneySalePresetDTOToEntity(item);
            using var cx = GetDbNonProxyContext();
            // As with time-sale presets, the whole row is overwritten from the model without a
            // prior read.
            cx.Entry(moneySalePreset).State = EntityState.Modified;
            await cx.SaveChangesAsync();

            return new UpdateResult();
        }

        public async Task<DeleteResult> DeleteMoneySalePresetAsync(int id)
        {
            using var cx = GetDbNonProxyContext();
            // Loading first makes an unknown id raise EntityNotFoundException before any delete is
            // attempted.
            var item = await cx.PresetTimeSaleMoney.Where(a => a.Id == id).FirstOrDefaultAsync() ?? throw new EntityNotFoundException(id, typeof(MoneySalePresetModel));

            cx.PresetTimeSaleMoney.Remove(item);
            await cx.SaveChangesAsync();

            return new DeleteResult();
        }

        /// <summary>
        /// Renames entity fields for the API: CreatedTime becomes Date and CreatedById becomes
        /// OperatorId.
        /// </summary>
        private StockTransactionModel StockTransactionEntityToDTO(StockTransaction stockTransaction) => new StockTransactionModel
        {
            Id = stockTransaction.Id,
            Date = stockTransaction.CreatedTime,
            ProductId = stockTransaction.ProductId,
            Type = stockTransaction.Type,
            Amount = stockTransaction.Amount,
            OnHand = stockTransaction.OnHand,
            OperatorId = stockTransaction.CreatedById,
            ShiftId = stockTransaction.ShiftId,
            RegisterId = stockTransaction.RegisterId
        };

        public async Task<PagedList<StockTransactionModel>> GetStockTransactionsAsync(StockTransactionsFilter filter)
        {
            using var cx = GetDbNonProxyContext();
            var items = cx.StockTransactions.AsQueryable();

            // DateFrom and DateTo are each optional and inclusive; with only DateFrom set to 1
            // March 00:00, a transaction created exactly at that moment is included and there is
            // no upper bound.
            if (filter.DateFrom != null)
            {
                items = items.Where(a => a.CreatedTime >= filter.DateFrom.Value);
            }
            if (filter.DateTo != null)
            {
                items = items.Where(a => a.CreatedTime <= filter.DateTo.Value);
            }

            // Paging is applied after the date filters, so cursors move through the narrowed set
            // only.
            var pagedItems = await items.PaginateAsync<StockTransaction, StockTransactionModel>(filter);

            var stockTransactions = new List<StockTransactionModel>();

            // Each entity is mapped in page order, so the returned list keeps the order
            // PaginateAsync produced.
            foreach (var stockTransaction in pagedItems.Data)
            {
                stockTransactions.Add(StockTransactionEntityToDTO(stockTransaction));
            }
            var pagedStockTransactions = new PagedList<StockTransactionModel>(stockTransactions)
            {
                PrevCursor = pagedItems.PrevCursor,
                NextCursor = pagedItems.NextCursor
            };

            return pagedStockTransactions;
        }
    }
}
