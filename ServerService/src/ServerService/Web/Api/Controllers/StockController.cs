/*
 * Exposes stock data over the version 1.0 HTTP API. The controller reads the full transaction
 * history and the on-hand level of a product, and it adds, removes or sets stock through the
 * shared Service. Each write goes through a Service stock method and gets back a data-layer
 * transaction. That transaction is copied field by field into the API model, and its Type is cast
 * to SharedLib.StockTransactionType. If the service returns null, the caller gets null rather than
 * a model.
 */
using Gizmo.Server.Web.Api.Controllers;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;
using System.Linq;

// Ignore Spelling: Api

namespace ServerService.Web.Api.Controllers
{
    [ApiVersion("1.0")]
    public class StockController : SecuredControllerWithServiceBase
    {
        /// <summary>
        /// The Service instance is handed to the secured base class, and every action reaches the
        /// server logic through its Service property.
        /// </summary>
        public StockController(Service service) : base(service)
        {
        }

        /// <summary>
        /// Returns every stock transaction with no filter or paging, so the response grows with the
        /// whole transaction table.
        /// </summary>
        [HttpGet]
        public IEnumerable<Models.StockTransaction> Get()
        {
            // Reads through the non-proxy database context, so the query below runs straight
            // against the stored StockTransactions set.
            var context = Service.GetDbNonProxyContext();
            // The projection builds API models directly inside Select, and ToList runs the query
            // and materializes it before the response is written, so nothing is enumerated lazily
            // afterwards.
            return context.StockTransactions.Select(result => new Models.StockTransaction
            {
                Id = result.Id,
                ProductId = result.ProductId,
                SourceProductId = result.SourceProductId,
                Type = (SharedLib.StockTransactionType)result.Type,
                Amount = result.Amount,
                OnHand = result.OnHand,
                SourceProductAmount = result.SourceProductAmount,
                SourceProductOnHand = result.SourceProductOnHand,
                IsVoided = result.IsVoided,
                ShiftId = result.ShiftId,
                RegisterId = result.RegisterId,
                CreatedById = result.CreatedById,
                CreatedTime = result.CreatedTime,
                ModifiedById = result.ModifiedById,
                ModifiedTime = result.ModifiedTime
            }).ToList();
        }

        /// <summary>
        /// The int constraint means a product id that is not numeric does not match this route.
        /// </summary>
        [Route("{productId:int}")]
        [HttpGet]
        public decimal GetLevelByProductId(int productId)
        {
            // The level comes back as a decimal, so stock can be fractional, for example 2.5
            // units.
            return Service.StockGet(productId);
        }

        /// <summary>
        /// Add, RemoveLevelById and Set share one route template and differ only by HTTP verb: PUT
        /// adds, DELETE removes and POST sets the level.
        /// </summary>
        [Route("{productId:int}/{amount:decimal}")]
        [HttpPut]
        public Models.StockTransaction Add(int productId, decimal amount)
        {
            // The service returns the transaction it recorded for this change, and null when it
            // records none.
            var transaction = Service.StockAdd(productId, amount);
            // Returning null lets ASP.NET Core's default output formatting answer with 204 No
            // Content instead of a body.
            if (transaction == null)
                return null;

            // This mapping repeats the one in Get, so a field added to the model must be copied
            // here and in the other two write actions as well.
            return new Models.StockTransaction
            {
                Id = transaction.Id,
                ProductId = transaction.ProductId,
                SourceProductId = transaction.SourceProductId,
                Type = (SharedLib.StockTransactionType)transaction.Type,
                Amount = transaction.Amount,
                OnHand = transaction.OnHand,
                SourceProductAmount = transaction.SourceProductAmount,
                SourceProductOnHand = transaction.SourceProductOnHand,
                IsVoided = transaction.IsVoided,
                ShiftId = transaction.ShiftId,
                RegisterId = transaction.RegisterId,
                CreatedById = transaction.CreatedById,
                CreatedTime = transaction.CreatedTime,
                ModifiedById = transaction.ModifiedById,
                ModifiedTime = transaction.ModifiedTime
            };
        }

        [Route("{productId:int}/{amount:decimal}")]
        [HttpDelete]
        public Models.StockTransaction RemoveLevelById(int productId, decimal amount)
        {
            // Removing stock goes through StockRemove with the same amount semantics as Add, and a
            // null result is passed on as null in the same way.
            var transaction = Service.StockRemove(productId, amount);
            if (transaction == null)
                return null;

            return new Models.StockTransaction
            {
                Id = transaction.Id,
                ProductId = transaction.ProductId,
                SourceProductId = transaction.SourceProductId,
                Type = (SharedLib.StockTransactionType)transaction.Type,
                Amount = transaction.Amount,
                OnHand = transaction.OnHand,
                SourceProductAmount = transaction.SourceProductAmount,
                SourceProductOnHand = transaction.SourceProductOnHand,
                IsVoided = transaction.IsVoided,
                ShiftId = transaction.ShiftId,
                RegisterId = transaction.RegisterId,
                CreatedById = transaction.CreatedById,
                CreatedTime = transaction.CreatedTime,
                ModifiedById = transaction.ModifiedById,
                ModifiedTime = transaction.ModifiedTime
            };
        }

        [Route("{productId:int}/{amount:decimal}")]
        [HttpPost]
        public Models.StockTransaction Set(int productId, decimal amount)
        {
            // StockSet takes the target level rather than a difference; the transaction it returns
            // carries the resulting OnHand.
            var transaction = Service.StockSet(productId, amount);
            if (transaction == null)
                return null;

            return new Models.StockTransaction
            {
                Id = transaction.Id,
                ProductId = transaction.ProductId,
                SourceProductId = transaction.SourceProductId,
                Type = (SharedLib.StockTransactionType)transaction.Type,
                Amount = transaction.Amount,
                OnHand = transaction.OnHand,
                SourceProductAmount = transaction.SourceProductAmount,
                SourceProductOnHand = transaction.SourceProductOnHand,
                IsVoided = transaction.IsVoided,
                ShiftId = transaction.ShiftId,
                RegisterId = transaction.RegisterId,
                CreatedById = transaction.CreatedById,
                CreatedTime = transaction.CreatedTime,
                ModifiedById = transaction.ModifiedById,
                ModifiedTime = transaction.ModifiedTime
            };
        }
    }
}
