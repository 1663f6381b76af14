/*
 * Data access for monetary units, operators and orders. Every public method here opens its own
 * non-proxy DbContext in a using block, so no tracked entities or state carry over between calls.
 * List reads build an IQueryable, add whichever optional filters are set, page it with
 * PaginateAsync and map each entity to a model. Writes map the incoming model to a new entity and
 * save it. Deletes only set IsDeleted. Operator writes also check that the username and email are
 * unique and store a salted password hash. Order reads always load the order lines and load
 * invoices only when the caller asks for them.
 */
using Gizmo;
using SharedLib;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Services;
using Gizmo.Web.Api.Models;
using Gizmo.Web.Api.Models.Abstractions;
using HDMIDevice;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using Serilog.Formatting;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace ServerService
{
    public partial class Service
    {
        #region MonetaryUnit
        #region Get
        /// <inheritdoc />
        public async Task<PagedList<MonetaryUnitModel>> GetMonetaryUnitsAsync(MonetaryUnitsFilter filter)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                IQueryable<MonetaryUnit> query = cx.MonetaryUnits.AsQueryable();

                // A null IsDeleted applies no filter, so deleted and non-deleted units come back
                // together.
                if (filter.IsDeleted.HasValue)
                    query = query.Where(a => a.IsDeleted == filter.IsDeleted.Value);

                // PaginateAsync runs the query with the filter's paging settings and returns one
                // page of entities plus cursors. Mapping to models happens afterwards, in memory,
                // while the context is still open.
                var modelQuery = await query.PaginateAsync<MonetaryUnit, MonetaryUnitModel>(filter);

                var items = new List<MonetaryUnitModel>();
                foreach (var item in modelQuery.Data)
                    items.Add(MonetaryUnitEntityToDTO(item));

                // The cursors are passed through unchanged so the caller can ask for the pages on
                // either side.
                return new PagedList<MonetaryUnitModel>(items)
                {
                    PrevCursor = modelQuery.PrevCursor,
                    NextCursor = modelQuery.NextCursor
                };
            }
        }

        /// <inheritdoc />
        public async Task<MonetaryUnitModel> GetMonetaryUnitByIdAsync(int id)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                IQueryable<MonetaryUnit> query = cx.MonetaryUnits.Where(a => a.Id == id);

                MonetaryUnit entity = await query.FirstOrDefaultAsync();
                // This lookup has no IsDeleted filter, so a soft-deleted unit is still returned by
                // id.
                if (entity == null)
                    throw new EntityNotFoundException(id, typeof(MonetaryUnitModel));

                return MonetaryUnitEntityToDTO(entity);
            }
        }
        #endregion

        #region Create
        /// <inheritdoc />
        public async Task<CreateResult> CreateMonetaryUnitAsync(MonetaryUnitModelCreate item)
        {
            MonetaryUnit entity = MonetaryUnitDTOToEntity(item);

            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                cx.MonetaryUnits.Add(entity);
                await cx.SaveChangesAsync();

                // Entity.Id is read after SaveChangesAsync, which is when EF Core writes a
                // store-generated key back onto the entity.
                return new CreateResult { Id = entity.Id };
            }
        }
        #endregion

        #region Update
        /// <inheritdoc />
        public async Task<UpdateResult> UpdateMonetaryUnitAsync(MonetaryUnitModelUpdate item)
        {
            MonetaryUnit entity = MonetaryUnitDTOToEntity(item);

            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                // Setting the state to Modified attaches the detached entity and marks all its
                // properties changed. The UPDATE therefore writes every column from the mapped
                // model, and if no row has that Id, EF Core throws DbUpdateConcurrencyException.
                cx.Entry(entity).State = EntityState.Modified;
                await cx.SaveChangesAsync();

                return new UpdateResult();
            }
        }
        #endregion

        #region Delete
        /// <inheritdoc />
        public async Task<DeleteResult> DeleteMonetaryUnitAsync(int id)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                IQueryable<MonetaryUnit> query = cx.MonetaryUnits.Where(a => a.Id == id);

                MonetaryUnit entity = await query.FirstOrDefaultAsync();
                if (entity == null)
                    throw new EntityNotFoundException(id, typeof(MonetaryUnitModel));

                // This is a soft delete: the row stays, it can still be read by id, and deleting
                // it again succeeds again.
                entity.IsDeleted = true;

                await cx.SaveChangesAsync();

                return new DeleteResult();
            }
        }
        #endregion
        #endregion

        #region Operator
        #region Mappers
        /// <summary>
        /// Guid is copied out here, but no credential data is mapped into the model.
        /// </summary>
        private static OperatorModel OperatorEntityToDTO(UserOperator user)
        {
            return new OperatorModel
            {
                Id = user.Id,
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
                IsDeleted = user.IsDeleted,
                IsDisabled = user.IsDisabled,
                Guid = user.Guid,
                SmartCardUid = user.SmartCardUID,
                Identification = user.Identification,
            };
        }

        /// <summary>
        /// Id is copied only when the model implements IModelIntIdentifier; otherwise it stays 0
        /// and the store assigns one on insert. Guid and UserCredential are not set here. Create
        /// and update each handle them separately.
        /// </summary>
        private UserOperator OperatorDTOToEntity(IOperatorModel user)
        {
            var entity = new UserOperator();

            if (user is IModelIntIdentifier identifier)
                entity.Id = identifier.Id;

            entity.Username = user.Username;
            entity.Email = user.Email;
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
        #endregion

        #region Get
        /// <inheritdoc />
        public async Task<PagedList<OperatorModel>> GetOperatorsAsync(OperatorsFilter filter)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                IQueryable<UserOperator> query = cx.UsersOperator.AsQueryable();

                // Contains gives a substring match, so "jo" matches "john". A null or empty
                // Username skips this filter.
                if (!string.IsNullOrEmpty(filter.Username))
                    query = query.Where(a => a.Username.Contains(filter.Username));

                if (filter.IsDisabled.HasValue)
                    query = query.Where(a => a.IsDisabled == filter.IsDisabled.Value);

                if (filter.IsDeleted.HasValue)
                    query = query.Where(a => a.IsDeleted == filter.IsDeleted.Value);

                var modelQuery = await query.PaginateAsync<UserOperator, OperatorModel>(filter);

                var items = new List<OperatorModel>();
                foreach (var item in modelQuery.Data)
                    items.Add(OperatorEntityToDTO(item));

                return new PagedList<OperatorModel>(items)
                {
                    PrevCursor = modelQuery.PrevCursor,
                    NextCursor = modelQuery.NextCursor
                };
            }
        }

        /// <inheritdoc />
        public async Task<OperatorModel> GetOperatorByIdAsync(int id, CancellationToken cancellationToken = default)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                IQueryable<UserOperator> query = cx.UsersOperator.Where(a => a.Id == id);

                UserOperator entity = await query.FirstOrDefaultAsync(cancellationToken);
                if (entity == null)
                    throw new EntityNotFoundException(id, typeof(OperatorModel));

                return OperatorEntityToDTO(entity);
            }
        }
        #endregion

        #region Create
        /// <inheritdoc />
        public async Task<CreateResult> CreateOperatorAsync(OperatorModelCreate item)
        {
            // The check looks only for the space character, so "john doe" is rejected here before
            // any database access.
            if (item.Username.Contains(" "))
                throw new InvalidPropertyException(nameof(OperatorModelCreate.Username), "White-spaces are not allowed.");

            UserOperator entity = OperatorDTOToEntity(item);
            entity.Guid = Guid.NewGuid();
            // Every new operator gets a credential row, even when no password is supplied.
            entity.UserCredential = new UserCredential();

            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                // The two uniqueness checks run as separate queries before the insert. When both
                // username and email clash, only the username error is raised, because it is
                // checked first.
                var isUsernameUsed = await cx.UsersOperator
                    .Where(a => a.Username == item.Username)
                    .AnyAsync();
                if (isUsernameUsed)
                    throw new NonUniqueEntityValueException(nameof(UserOperator.Username), item.Username, typeof(OperatorModelCreate));

                var isEmailUsed = await cx.UsersOperator
                    .Where(a => a.Email == item.Email)
                    .AnyAsync();
                if (isEmailUsed)
                    throw new NonUniqueEntityValueException(nameof(UserOperator.Email), item.Email, typeof(OperatorModelCreate));

                // The password is hashed with a fresh salt from the context. A null or empty
                // password leaves Salt and Password unset on the new credential.
                if (!string.IsNullOrEmpty(item.Password))
                {
                    byte[] salt = cx.GetNewSalt();
                    byte[] password = cx.GetHashedPassword(item.Password, salt);
                    entity.UserCredential.Salt = salt;
                    entity.UserCredential.Password = password;
                }

                cx.UsersOperator.Add(entity);
                await cx.SaveChangesAsync();

                return new CreateResult { Id = entity.Id };
            }
        }
        #endregion

        #region Update
        /// <inheritdoc />
        public async Task<UpdateResult> UpdateOperatorAsync(OperatorModelUpdate item)
        {
            // The same space rule as on create; the exception names the create model's property.
            if (item.Username.Contains(" "))
                throw new InvalidPropertyException(nameof(OperatorModelCreate.Username), "White-spaces are not allowed.");

            UserOperator entity = OperatorDTOToEntity(item);

            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                // Rows with the operator's own Id are excluded, so saving an unchanged username or
                // email does not count as a clash.
                var isUsernameUsed = await cx.UsersOperator
                    .Where(a => a.Username == item.Username && a.Id != item.Id)
                    .AnyAsync();
                if (isUsernameUsed)
                    throw new NonUniqueEntityValueException(nameof(UserOperator.Username), item.Username, typeof(OperatorModelUpdate));

                var isEmailUsed = await cx.UsersOperator
                    .Where(a => a.Email == item.Email && a.Id != item.Id)
                    .AnyAsync();
                if (isEmailUsed)
                    throw new NonUniqueEntityValueException(nameof(UserOperator.Email), item.Email, typeof(OperatorModelUpdate));

                // The state must be set before the reference load below, because loading a
                // navigation needs the entity to be tracked by this context.
                cx.Entry(entity).State = EntityState.Modified;

                if (!string.IsNullOrEmpty(item.Password))
                {
                    // The stored credential is loaded and then changed, so change detection turns
                    // the new salt and hash into an UPDATE of that row. Without a password the
                    // credential is left untouched.
                    await cx.Entry(entity).Reference(a => a.UserCredential).LoadAsync();

                    byte[] salt = cx.GetNewSalt();
                    byte[] password = cx.GetHashedPassword(item.Password, salt);
                    entity.UserCredential.Salt = salt;
                    entity.UserCredential.Password = password;
                }

                // The mapper never copies Guid, so the entity holds its default value. Excluding
                // the property from the UPDATE keeps the stored Guid.
                cx.Entry(entity).Property(a => a.Guid).IsModified = false;

                await cx.SaveChangesAsync();

                return new UpdateResult();
            }
        }
        #endregion

        #region Delete
        /// <inheritdoc />
        public async Task<DeleteResult> DeleteOperatorAsync(int id)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                IQueryable<UserOperator> query = cx.UsersOperator.Where(a => a.Id == id);

                UserOperator entity = await query.FirstOrDefaultAsync();
                if (entity == null)
                    throw new EntityNotFoundException(id, typeof(OperatorModel));

                // This is a soft delete, as for monetary units: the row stays readable by id.
                entity.IsDeleted = true;

                await cx.SaveChangesAsync();

                return new DeleteResult();
            }
        }
        #endregion

        #endregion

        #region Order
        /// <summary>
        /// OperatorId is taken from CreatedById. OrderLines must already be loaded, because every
        /// line is mapped below.
        /// </summary>
        private OrderModel OrderEntityToDTO(ProductOrder productOrder, bool includeInvoice)
        {
            var order = new OrderModel
            {
                Id = productOrder.Id,
                Date = productOrder.CreatedTime,
                UserId = productOrder.UserId,
                HostId = productOrder.HostId,
                Status = productOrder.Status,
                SubTotal = productOrder.SubTotal,
                TaxTotal = productOrder.Tax,
                Total = productOrder.Total,
                PointsTotal = productOrder.PointsTotal,
                OperatorId = productOrder.CreatedById,
                ShiftId = productOrder.ShiftId,
                RegisterId = productOrder.RegisterId,
                UserNote = productOrder.UserNote,
                IsDelivered = productOrder.IsDelivered,
            };

            // An invoice is mapped only when it was requested and the collection is present. Only
            // the first invoice is used, and an empty collection leaves Invoice null.
            if (includeInvoice)
                if (productOrder.Invoices != null)
                    order.Invoice = productOrder.Invoices.Select(a => new InvoiceModel
                    {
                        Id = a.Id,
                        Date = a.Date,
                        PreTaxTotal = a.PreTaxTotal,
                        Tax = a.Tax,
                        Total = a.Total
                    }).FirstOrDefault();

            var orderLines = new List<OrderLineModel>();
            foreach (ProductOL dbOrderLine in productOrder.OrderLines)
            {
                var orderLine = new OrderLineModel
                {
                    Id = dbOrderLine.Id,
                };

                // These are separate ifs, not else-ifs. A line that matches several types gets
                // every matching assignment, and the last matching LineType wins. A line that
                // matches none keeps LineType's default value.
                if (dbOrderLine is ProductOLExtended extended)
                {
                    orderLine.BundleLineId = extended.BundleLineId;
                }
                if (dbOrderLine is ProductOLProduct product)
                {
                    orderLine.LineType = LineType.Product;
                    orderLine.Product = new OrderLineProductModel { ProductId = product.ProductId };
                }
                if (dbOrderLine is ProductOLTime time)
                {
                    orderLine.LineType = LineType.TimeProduct;
                    orderLine.TimeProduct = new OrderLineProductModel { ProductId = time.ProductTimeId };
                }
                // Fixed-time and session lines get a LineType only and no product reference.
                if (dbOrderLine is ProductOLTimeFixed)
                {
                    orderLine.LineType = LineType.TimeFixedProduct;
                }
                if (dbOrderLine is ProductOLSession)
                {
                    orderLine.LineType = LineType.SessionProduct;
                }

                orderLine.PayType = dbOrderLine.PayType;
                orderLine.ProductName = dbOrderLine.ProductName;
                orderLine.Quantity = dbOrderLine.Quantity;
                orderLine.UnitPrice = dbOrderLine.UnitPrice;
                orderLine.TaxRate = dbOrderLine.TaxRate;
                orderLine.PreTaxTotal = dbOrderLine.PreTaxTotal;
                orderLine.TaxTotal = dbOrderLine.TaxTotal;
                orderLine.Total = dbOrderLine.Total;
                orderLine.UnitPointsPrice = dbOrderLine.UnitPointsPrice;
                orderLine.PointsTotal = dbOrderLine.PointsTotal;
                // Per-unit points come from Points and the total from PointsAward, so a line with
                // Points 5 and quantity 2 might carry PointsAward 10; that figure is whatever is
                // stored, not computed here.
                orderLine.UnitPointsAward = dbOrderLine.Points;
                orderLine.PointsAwardTotal = dbOrderLine.PointsAward;
                orderLine.UnitCost = dbOrderLine.UnitCost;
                orderLine.Cost = dbOrderLine.Cost;
                orderLine.IsDelivered = dbOrderLine.IsDelivered;
                orderLine.DeliveredQuantity = dbOrderLine.DeliveredQuantity;

                orderLines.Add(orderLine);
            }

            order.OrderLines = orderLines;

            return order;
        }

        /// <inheritdoc />
        public async Task<OrderModel> GetOrderByIdAsync(int id, ModelFilterOptions options)
        {
            // The Expand entries are compared without regard to case, so "Invoice" and "INVOICE"
            // both match. A null Expand means no invoice.
            var includeInvoice = options.Expand != null && options.Expand.Any(a => a.Equals(EXPAND_OPTION_ORDER_INVOICE, StringComparison.OrdinalIgnoreCase));

            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                // Order lines are always included because the mapper walks them. Invoices are
                // joined only when expanded, which keeps the query smaller otherwise.
                IQueryable<ProductOrder> query = cx.Orders.Include(a => a.OrderLines).Where(a => a.Id == id);
                if (includeInvoice)
                    query = query.Include(a => a.Invoices);

                // The same flag is passed to the mapper, so an invoice is mapped only when its
                // Include was applied.
                ProductOrder entity = await query.FirstOrDefaultAsync();
                if (entity == null)
                    throw new EntityNotFoundException(id, typeof(OrderModel));

                return OrderEntityToDTO(entity, includeInvoice);
            }
        }
        #endregion
    }
}
