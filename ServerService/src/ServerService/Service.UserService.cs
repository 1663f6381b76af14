/*
 * Handles order line delivery updates, read access to payment intents, create/update/soft-delete
 * of payment methods, point transaction queries and creation, and the product list inside a
 * bundle. Most methods open their own non-proxy database context that is disposed when the method
 * ends. Private mapping helpers turn entities into API models, and reads return the mapped copies.
 * A delivery update saves first and then schedules a manager event that carries the state of every
 * line in the order.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Shared;
using Gizmo.Web.Api.Models;
using Gizmo.Web.Api.Models.Abstractions;
using SharedLib;
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository
    {
        #region Order

        /// <inheritdoc />
        public async Task<UpdateResult> SetOrderLineDeliveredStatusAsync(
            int orderId,
            int orderLineId,
            OrderLineDeliveredStatusModelUpdate deliveredStatus)
        {
            // At least one field must be set; when both are set, IsDelivered wins and
            // DeliveredQuantity is ignored, because the branch below tests IsDelivered first.
            if (!deliveredStatus.IsDelivered.HasValue && !deliveredStatus.DeliveredQuantity.HasValue)
            {
                throw new InvalidPropertyException(nameof(deliveredStatus.DeliveredQuantity), "One of IsDelivered or DeliveredQuantity fields must be filled.");
            }

            using var cx = GetDbNonProxyContext();
            // The order lines are loaded eagerly so that the line lookup and the check of whether
            // all lines are delivered can run in memory against the same tracked entities.
            var order = await cx.Orders
                .Include(a => a.OrderLines)
                .Where(a => a.Id == orderId)
                .FirstOrDefaultAsync();
            if (order is null)
            {
                throw new EntityNotFoundException(orderId, typeof(OrderModel));
            }

            // Matching on ProductOrderId as well means a line id that belongs to another order is
            // reported as not found.
            var orderLine = order.OrderLines
                .Where(a =>
                    a.ProductOrderId == orderId
                    && a.Id == orderLineId)
                .FirstOrDefault();
            if (orderLine is null)
            {
                throw new EntityNotFoundException(orderLineId, typeof(OrderLineModel));
            }

            // The deleted-status check runs after both existence checks, so a missing line on a
            // deleted order still reports not-found rather than a status error.
            if (order.Status == OrderStatus.DELETED)
            {
                throw new OrderStatusException(OrderStatusExceptionErrorCode.OperationNotPermittedOnDeletedOrder);
            }

            // A single timestamp is shared by the line and the order so that both delivery times
            // match exactly.
            var now = DateTime.Now;

            if (deliveredStatus.IsDelivered.HasValue)
            {
                // Setting IsDelivered to false leaves DeliveredQuantity and DeliveredTime as they
                // were; only true copies the full quantity and stamps the time.
                orderLine.IsDelivered = deliveredStatus.IsDelivered.Value;
                if (orderLine.IsDelivered)
                {
                    orderLine.DeliveredQuantity = orderLine.Quantity;
                    orderLine.DeliveredTime = now;
                }
            }
            else
            {
                // here, deliveredStatus.DeliveredQtty != null because of the check assert done at the method's beginning.
                if (deliveredStatus.DeliveredQuantity.Value < 0
                    || deliveredStatus.DeliveredQuantity.Value > orderLine.Quantity)
                {
                    // Negative values are rejected here as well. For example, with Quantity 5, any
                    // value from 0 to 5 passes and 6 or -1 throws.
                    throw new InvalidPropertyException(nameof(deliveredStatus.DeliveredQuantity),
                        "Cannot set delivered quantity to a greater value than the order line quantity.");
                }

                orderLine.DeliveredQuantity = deliveredStatus.DeliveredQuantity.Value;
                // Example: with Quantity 3, a DeliveredQuantity of 3 marks the line delivered and
                // stamps the time, while 2 marks it undelivered and clears the time.
                if (orderLine.Quantity == deliveredStatus.DeliveredQuantity.GetValueOrDefault()
                    && deliveredStatus.DeliveredQuantity.HasValue)
                {
                    orderLine.IsDelivered = true;
                    orderLine.DeliveredTime = now;
                }
                else
                {
                    orderLine.IsDelivered = false;
                    orderLine.DeliveredTime = null;
                }
            }

            // The order counts as delivered only when no line is still undelivered. The order
            // always has at least the line found above, so an empty order cannot reach this point.
            if (order.OrderLines.Where(a => !a.IsDelivered).Count() == 0)
            {
                order.IsDelivered = true;
                order.DeliveredTime = now;
            }
            else
            {
                order.IsDelivered = false;
                order.DeliveredTime = null;
            }

            // Saving happens before the event is built, so the event reports the values that were
            // stored.
            await cx.SaveChangesAsync();

            // The event lists every line of the order, not just the one changed, so a listener can
            // refresh the whole order from it.
            var orderDeliveredEventArgs = new OrderDeliveredArgs(order.UserId, order.Id)
            {
                IsDelivered = order.IsDelivered,
                DeliverTime = order.DeliveredTime,
                States = order.OrderLines.Select(o => new OrderLineState()
                {
                    IsDelivered = o.IsDelivered,
                    DeliveredQuantity = o.DeliveredQuantity,
                    DeliverTime = o.DeliveredTime,
                    OrderLineId = o.Id
                }).ToList()
            };

            ScheduleManagerEvent(orderDeliveredEventArgs);
            return new UpdateResult();
        }

        #endregion

        #region Payment Intents

        /// <summary>
        /// CreatedTime is exposed as Date; all other fields are copied under the same names.
        /// </summary>
        private PaymentIntentModel PaymentIntentEntityToDTO(PaymentIntent paymentIntent)
        {
            return new PaymentIntentModel()
            {
                Id = paymentIntent.Id,
                Guid = paymentIntent.Guid,
                Date = paymentIntent.CreatedTime,
                UserId = paymentIntent.UserId,
                PaymentMethodId = paymentIntent.PaymentMethodId,
                Amount = paymentIntent.Amount,
                State = paymentIntent.State,
                TransactionId = paymentIntent.TransactionId,
                TransactionTime = paymentIntent.TransactionTime,
                Provider = paymentIntent.Provider
            };
        }

        /// <inheritdoc />
        public async Task<PagedList<PaymentIntentModel>> GetPaymentIntentsAsync(PaymentIntentsFilter filter)
        {
            // The page is declared outside the braces so it can be mapped after the query block;
            // the using declaration still keeps the context alive until the method returns.
            PagedList<PaymentIntent> pagedIntent;
            using var cx = GetDbNonProxyContext();
            {
                IQueryable<PaymentIntent> query = cx.PaymentIntents;
                if (filter.State.HasValue)
                {
                    // Filters combine with AND, and an unset filter value adds no condition.
                    query = query.Where(a => a.State == filter.State);
                }
                if (filter.UserId.HasValue)
                {
                    query = query.Where(a => a.UserId == filter.UserId);
                }
                // Paging runs on entities in the database; mapping to models happens afterwards in
                // memory, and the cursors are copied over unchanged.
                pagedIntent = await query.PaginateAsync<PaymentIntent, PaymentIntentModel>(filter);
            }

            var mappedResult = new List<PaymentIntentModel>();
            foreach (var item in pagedIntent.Data)
            {
                mappedResult.Add(PaymentIntentEntityToDTO(item));
            }

            var pagedResult = new PagedList<PaymentIntentModel>(mappedResult)
            {
                PrevCursor = pagedIntent.PrevCursor,
                NextCursor = pagedIntent.NextCursor,
            };

            return pagedResult;
        }

        /// <inheritdoc />
        public async Task<PaymentIntentModel> GetPaymentIntentByIdAsync(int id)
        {
            using var cx = GetDbNonProxyContext();
            // Nothing is found when no intent has this id, and that throws instead of returning
            // null.
            var entity = await cx.PaymentIntents.Where(a => a.Id == id).FirstOrDefaultAsync();
            if (entity is null)
            {
                throw new EntityNotFoundException(id, typeof(PaymentIntentModel));
            }

            return PaymentIntentEntityToDTO(entity);
        }

        /// <inheritdoc />
        public async Task<PaymentIntentModel> GetPaymentIntentByGuidAsync(Guid guid)
        {
            using var cx = GetDbNonProxyContext();
            // Lookup by the public Guid rather than the numeric id; a miss throws the same
            // not-found exception with the guid as the key.
            var entity = await cx.PaymentIntents.Where(a => a.Guid == guid).FirstOrDefaultAsync();
            if (entity is null)
            {
                throw new EntityNotFoundException(new object[] { guid }, typeof(PaymentIntentModel));
            }

            return PaymentIntentEntityToDTO(entity);
        }

        #endregion

        #region Payment Methods

        /// <summary>
        /// The entity flags IsManager and IsClient become AvailableInManager and AvailableInClient.
        /// </summary>
        private PaymentMethodModel PaymentMethodEntityToDTO(PaymentMethod paymentMethod)
        {
            return new PaymentMethodModel()
            {
                Id = paymentMethod.Id,
                Name = paymentMethod.Name,
                DisplayOrder = paymentMethod.DisplayOrder,
                IsEnabled = paymentMethod.IsEnabled,
                AvailableInManager = paymentMethod.IsManager,
                AvailableInClient = paymentMethod.IsClient,
                IsDeleted = paymentMethod.IsDeleted,
            };
        }

        private PaymentMethod PaymentMethodDTOToEntity(IPaymentMethodModel paymentMethod)
        {
            var entity = new PaymentMethod();
            // Only models that carry an int id (such as the update model) set Id; for a create
            // model Id stays at its default and is assigned later by CreatePaymentMethodAsync.
            if (paymentMethod is IModelIntIdentifier hasId)
            {
                entity.Id = hasId.Id;
            }

            entity.Name = paymentMethod.Name;
            entity.DisplayOrder = paymentMethod.DisplayOrder;
            entity.IsEnabled = paymentMethod.IsEnabled;
            entity.IsManager = paymentMethod.AvailableInManager;
            entity.IsClient = paymentMethod.AvailableInClient;
            entity.IsDeleted = paymentMethod.IsDeleted;
            return entity;
        }

        /// <inheritdoc />
        public async Task<PagedList<PaymentMethodModel>> GetPaymentMethodsAsync(PaymentMethodsFilter filter)
        {
            using var cx = GetDbNonProxyContext();
            IQueryable<PaymentMethod> queryable = cx.PaymentMethods.AsQueryable();
            if (filter.IsDeleted.HasValue)
            {
                // When IsDeleted is unset, soft-deleted and active methods are both returned.
                queryable = queryable.Where(a => a.IsDeleted == filter.IsDeleted.Value);
            }
            var page = await queryable.PaginateAsync<PaymentMethod, PaymentMethodModel>(filter);
            var mappedResult = new List<PaymentMethodModel>();
            foreach (var pm in page.Data)
            {
                mappedResult.Add(PaymentMethodEntityToDTO(pm));
            }

            var paginatedResult = new PagedList<PaymentMethodModel>(mappedResult)
            {
                PrevCursor = page.PrevCursor,
                NextCursor = page.NextCursor,
            };
            return paginatedResult;
        }

        /// <inheritdoc />
        public async Task<PaymentMethodModel> GetPaymentMethodByIdAsync(int id)
        {
            using var cx = GetDbNonProxyContext();
            var entity = await cx.PaymentMethods.Where(a => a.Id == id).FirstOrDefaultAsync();
            if (entity is null)
            {
                throw new EntityNotFoundException(id, typeof(PaymentMethodModel));
            }

            return PaymentMethodEntityToDTO(entity);
        }

        /// <inheritdoc />
        public async Task<CreateResult> CreatePaymentMethodAsync(PaymentMethodModelCreate item)
        {
            var entity = PaymentMethodDTOToEntity(item);

            using var cx = GetDbNonProxyContext();
            // The name check covers every row, soft-deleted ones included, so a deleted method's
            // name cannot be reused.
            var nameExists = await cx.PaymentMethods.Where(a => a.Name == item.Name)
                .AnyAsync();
            if (nameExists)
            {
                throw new NonUniqueEntityValueException("Name", item.Name, typeof(PaymentMethodModelCreate));
            }

            // Ids are assigned by hand as one above the current maximum, clamped at 0 because
            // reserved system methods use negative ids. Example: ids {-4..-1, 3} give 4, and only
            // negative ids give 0 + 1 = 1. An empty table makes this non-nullable Max throw.
            var lastId = cx.PaymentMethods.Select(method => method.Id).Max();
            lastId = lastId < 0 ? 0 : lastId;
            lastId += 1;

            entity.Id = lastId;
            cx.PaymentMethods.Add(entity);
            await cx.SaveChangesAsync();

            return new CreateResult() { Id = entity.Id };
        }

        /// <inheritdoc />
        public async Task<UpdateResult> UpdatePaymentMethodAsync(PaymentMethodModelUpdate item)
        {
            var entity = PaymentMethodDTOToEntity(item);
            using var cx = GetDbNonProxyContext();
            // Excluding the method's own id lets an update keep its current name.
            var nameExists = await cx.PaymentMethods.Where(a => a.Name == item.Name && a.Id != item.Id)
                .AnyAsync();
            if (nameExists)
            {
                throw new NonUniqueEntityValueException("Name", item.Name, typeof(PaymentMethodModelUpdate));
            }

            // The freshly built entity is attached as Modified, so every mapped column, IsDeleted
            // included, is overwritten from the model. If no row has that id, EF Core reports the
            // save as a concurrency exception.
            cx.Entry((PaymentMethod)entity).State = EntityState.Modified;
            await cx.SaveChangesAsync();
            return new UpdateResult();
        }

        /// <inheritdoc />
        public async Task<DeleteResult> DeletePaymentMethodAsync(int id)
        {
            // Ids -1 through -4 are reserved system methods. Example: -2 throws here, while -5
            // goes on to the normal lookup.
            if (id < 0 && id >= -4)
            {
                throw new EntityInUseException<PaymentMethodModel>(id, "System payment methods cannot be deleted.");
            }

            using var cx = GetDbNonProxyContext();
            var paymentMethod = await cx.PaymentMethods.Where(a => a.Id == id)
                .FirstOrDefaultAsync();
            if (paymentMethod is null)
            {
                throw new EntityNotFoundException(id, typeof(PaymentMethodModel));
            }

            paymentMethod.IsDeleted = true; // "Soft delete" the method
            // The row is kept so existing references stay valid; deleting an already deleted
            // method succeeds again without error.
            await cx.SaveChangesAsync();

            return new DeleteResult();
        }

        #endregion

        #region Point Transaction

        /// <summary>
        /// CreatedById is exposed as OperatorId. The method is internal and static, so it needs no
        /// service state.
        /// </summary>
        internal static PointTransactionModel PointTransactionEntityToDTO(PointTransaction entity)
        {
            return new PointTransactionModel()
            {
                Amount = entity.Amount,
                Balance = entity.Balance,
                OperatorId = entity.CreatedById,
                Date = entity.CreatedTime,
                RegisterId = entity.RegisterId,
                ShiftId = entity.ShiftId,
                Id = entity.Id,
                IsVoided = entity.IsVoided,
                Type = entity.Type,
                UserId = entity.UserId
            };
        }

        /// <inheritdoc />
        public async Task<PagedList<PointTransactionModel>> PointTransactionGetAsync(PointTransactionFilter filter, System.Threading.CancellationToken ct = default)
        {
            using var cx = GetDbNonProxyContext();
            // Filtering and paging are handled by the context extension, and the cancellation
            // token is passed through.
            return await cx.GetPointTransactionAsync(filter, ct);
        }

        /// <inheritdoc />
        public async Task<PointTransactionModel> PointTransactionGetByIdAsync(int pointTransactionId)
        {
            using var cx = GetDbNonProxyContext();
            var entity = await cx.DemandFindEntityAsync<PointTransaction>(pointTransactionId);
            return PointTransactionEntityToDTO(entity);
        }

        /// <inheritdoc />
        public async Task<CreateResult> PointTransactionCreateAsync(PointTransactionModelCreate pointTransaction, System.Threading.CancellationToken ct = default)
        {
            // The generic points routine applies the transaction, and only the id of the record it
            // returns is passed back.
            var result = await PointsTransactionAsync(pointTransaction.UserId, pointTransaction.Amount, pointTransaction.Type, ct);
            return new CreateResult { Id = result.Id };
        }

        #endregion

        #region Bundle

        /// <inheritdoc />
        public async Task<IEnumerable<ProductBundledModel>> GetBundledProductsAsync(int id)
        {
            using var cx = GetDbNonProxyContext();
            // Querying ProductBundles means an id that names a plain product is reported as not
            // found here.
            var bundle = await cx.ProductBundles.Include(a => a.BundledProducts).Where(a => a.Id == id).FirstOrDefaultAsync();
            if (bundle is null)
            {
                throw new EntityNotFoundException(id, typeof(ProductBundle));
            }

            // The projection runs over the collection that was already loaded, so it does not
            // touch the context, which is disposed when the method returns.
            return bundle.BundledProducts.Select(a => new ProductBundledModel()
            {
                Id = a.Id,
                ProductId = a.ProductId,
                Quantity = a.Quantity,
                UnitPrice = a.Price
            });
        }

        /// <inheritdoc />
        public async Task<CreateResult> CreateBundledProductAsync(int id, ProductBundledModelCreate bundledProduct)
        {
            using var cx = GetDbNonProxyContext();
            // All products are searched so that a non-bundle product can be told apart from a
            // missing id; the non-bundle case falls through to the error at the end.
            var entity = await cx.Products.Where(a => a.Id == id).FirstOrDefaultAsync();
            if (entity is null)
            {
                throw new EntityNotFoundException(id, typeof(ProductBundle));
            }

            if (entity is ProductBundle pb)
            {
                // The bundled products are loaded explicitly because the duplicate check below
                // reads them from memory.
                await cx.Entry(pb).Collection(a => a.BundledProducts).LoadAsync();

                // A product can appear only once per bundle. For example, adding product 7 to a
                // bundle that already holds 7 throws; to change its quantity, the existing entry
                // has to be edited instead.
                if (pb.BundledProducts.Where(a => a.ProductId == bundledProduct.ProductId).Count() > 0)
                {
                    throw new EntityAlreadyReferencedException<ProductModel, ProductBundle>(bundledProduct.ProductId, id);
                }

                ProductBase bundledProductEntity = await cx.Products.Where(a => a.Id == bundledProduct.ProductId).FirstOrDefaultAsync();
                if (bundledProductEntity is null)
                {
                    throw new EntityNotFoundException(bundledProduct.ProductId, typeof(ProductModel));
                }

                // Bundles cannot be nested; an inner bundle is rejected with the same error code
                // used for a non-bundle outer product.
                if (bundledProductEntity is ProductBundle)
                {
                    throw new ProductException(ProductExceptionErrorCode.BundleInnerNotFungible);
                }

                var bundleProductEntity = new BundleProduct();
                bundleProductEntity.ProductBundleId = id;
                bundleProductEntity.ProductId = bundledProduct.ProductId;
                bundleProductEntity.Quantity = bundledProduct.Quantity;
                bundleProductEntity.Price = bundledProduct.UnitPrice;
                // Adding through the tracked navigation collection makes the entry an insert on
                // save, which also fills in the Id returned below.
                pb.BundledProducts.Add(bundleProductEntity);
                await cx.SaveChangesAsync();

                return new CreateResult()
                {
                    Id = bundleProductEntity.Id
                };
            }

            // Reached only when id names an existing product that is not a bundle.
            throw new ProductException(ProductExceptionErrorCode.BundleInnerNotFungible);
        }
        #endregion
    }

}
