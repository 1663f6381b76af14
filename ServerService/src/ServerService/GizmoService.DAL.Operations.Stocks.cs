/*
 * Fetches one stock transaction by id from a newly created database context, converts it to a
 * model, and throws when no row has that id.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using Gizmo.Web.Api.Models.Abstractions;
using System;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;

namespace ServerService
{
    public partial class Service
    {
        public async Task<StockTransactionModel> GetStockTransactionByIdAsync(int id)
        {
            using DefaultDbContext cx = GetDbNonProxyContext();

            // FirstOrDefaultAsync yields null instead of throwing when nothing matches, so callers
            // never receive null from this method.
            StockTransaction? s = await cx.StockTransactions.Where(a => a.Id == id).FirstOrDefaultAsync();

            if (s == null)
            {
                throw new EntityNotFoundException(id, typeof(StockTransactionModel));
            }

            StockTransactionModel res = StockTransactionEntityToDTO(s);
            return res;
        }
    }
}
