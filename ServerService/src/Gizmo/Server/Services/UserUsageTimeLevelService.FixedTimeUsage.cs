/*
 * Loads one user's fixed-time invoice lines that are still usable, with how many of their seconds
 * have been spent. A single query filters by user, computes each line's total, used seconds and
 * first usage time, and drops voided, depleted and deleted lines. It then maps each row to an
 * InvoiceLineTimeFixedState and materializes the list asynchronously.
 */
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Models;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SharedLib;
using Microsoft.EntityFrameworkCore;


namespace Gizmo.Server.Services
{
    [Register]
    public sealed partial class UserUsageTimeLevelService
    {

        internal async Task<IEnumerable<InvoiceLineTimeFixedState>> GetInvoiceLineWithUsedSecondsAsync(int userId, DefaultDbContext dbContext, CancellationToken cancellationToken)
        {
            // Nothing runs here; this only composes the query. Quantity counts minutes, so a
            // quantity of 30 gives 1800 total seconds. The Any guard yields 0 for lines with no
            // usages, and the nullable cast leaves FirstUsageDate null for them.
            var invoiceLinesData = dbContext.InvoiceLineTimeFixed
                                          .Where(e => e.UserId == userId)
                                          .Select(e => new
                                          {
                                              e.Id,
                                              e.IsDeleted,
                                              e.IsDepleted,
                                              e.IsVoided,
                                              e.UserId,
                                              e.CreatedTime,
                                              FirstUsageDate = e.Usages.OrderBy(x => x.CreatedTime).Select(x => (DateTime?)x.CreatedTime).FirstOrDefault(),
                                              TotalSeconds = (double)e.Quantity * 60,
                                              SecondsUsed = e.Usages.Any() ? e.Usages.Sum(x => x.Seconds) : 0
                                          })
                                          .Where(x =>!x.IsVoided && !x.IsDepleted && !x.IsDeleted);

            // UsedSeconds and InitialUsedSeconds start equal, both set from the database sum.
            var data = invoiceLinesData
                                          .Select(e => new InvoiceLineTimeFixedState
                                          {
                                              Id = e.Id,
                                              UserId = (int)e.UserId,
                                              TotalSeconds = e.TotalSeconds,
                                              UsedSeconds = e.SecondsUsed,
                                              InitialUsedSeconds = e.SecondsUsed,
                                              PurchaseDate = e.CreatedTime,
                                              FirstUsageDate = e.FirstUsageDate
                                          })
                                          .ToListAsync(cancellationToken);


            // Awaiting runs the query under the given cancellation token.
            return await data;
        }
    }
}
