using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gizmo.DAL.Contexts;
using Microsoft.EntityFrameworkCore;
using SharedLib;

namespace ServerService;

public partial class Service
{
    private const string EXPAND_OPTION_HOST_LAYOUT_GROUP_IMAGE = "Image";
    private const string EXPAND_OPTION_HOST_LAYOUT_GROUP_LAYOUTS = nameof(Gizmo.Web.Api.Models.HostLayoutGroupModel.HostLayouts);

    /// <summary>
    /// Unpaid sales are the outstanding amount of the user's invoices that are neither voided nor paid.
    /// </summary>
    private async Task<decimal> GetUserSalesCreditAsync(int userId, DefaultDbContext cx, System.Threading.CancellationToken ct = default)
    {
        return await cx.Invoices.AsNoTracking()
            .Where(a => a.UserId == userId && !a.IsVoided && a.Status != InvoiceStatus.Paid)
            .Select(a => a.Outstanding).DefaultIfEmpty().SumAsync(ct);
    }
}

public static class PointTransactionQueries
{
    /// <summary>
    /// One page of point transactions, optionally of one user and within a creation date range.
    /// </summary>
    public static async Task<Gizmo.Web.Api.Models.PagedList<Gizmo.Web.Api.Models.PointTransactionModel>> GetPointTransactionAsync(this DefaultDbContext cx, Gizmo.Web.Api.Models.PointTransactionFilter filter, System.Threading.CancellationToken ct = default)
    {
        IQueryable<Gizmo.DAL.Entities.PointTransaction> query = cx.PointsTransaction.AsNoTracking();
        if (filter.UserId.HasValue)
            query = query.Where(a => a.UserId == filter.UserId.Value);
        if (filter.DateFrom.HasValue)
            query = query.Where(a => a.CreatedTime >= filter.DateFrom.Value);
        if (filter.DateTo.HasValue)
            query = query.Where(a => a.CreatedTime <= filter.DateTo.Value);

        var page = await query.PaginateAsync<Gizmo.DAL.Entities.PointTransaction, Gizmo.Web.Api.Models.PointTransactionModel>(filter, ct);
        var list = page.Data.Select(Service.PointTransactionEntityToDTO).ToList();

        return new Gizmo.Web.Api.Models.PagedList<Gizmo.Web.Api.Models.PointTransactionModel>(list) { PrevCursor = page.PrevCursor, NextCursor = page.NextCursor };
    }
}

public static class DateHelpers
{
    /// <summary>
    /// The seven days of the week, starting from Monday when <paramref name="mondayFirst"/> is set, else from Sunday.
    /// </summary>
    public static IEnumerable<DayOfWeek> WeekDays(bool mondayFirst)
    {
        for (int i = 0; i < 7; i++)
            yield return (DayOfWeek)((i + (mondayFirst ? 1 : 0)) % 7);
    }
}
