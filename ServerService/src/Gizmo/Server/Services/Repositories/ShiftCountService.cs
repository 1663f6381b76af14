/*
 * Reads shift count records from the database and returns them as API models, either as a
 * cursor-paged list optionally narrowed to one shift or as one record by id. Each call opens its
 * own non-proxy context from the injected provider and disposes it on return, and both paths
 * convert entities through one shared mapping delegate.
 */
using ServerService;
using Microsoft.EntityFrameworkCore;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Gizmo.Server.Services.Repositories;

[Register(new Type[] { typeof(IShiftCountService) })]
public sealed class ShiftCountService : IShiftCountService
{
	readonly IGizmoDbContextProviderConcrete _dbContextProvider;

	// Copies fields one to one, so a field added to the entity shows in results only once mapped
	// here.
	readonly Func<ShiftCount, ShiftCountModel> _mapFunction = e => new()
	{
		Id					= e.Id,
		Actual				= e.Actual,
		Deposits			= e.Deposits,
		Difference			= e.Difference,
		Expected			= e.Expected,
		Note				= e.Note,
		PayIns				= e.PayIns,
		PaymentMethodId		= e.PaymentMethodId,
		PayOuts				= e.PayOuts,
		Refunds				= e.Refunds,
		Sales				= e.Sales,
		ShiftId				= e.ShiftId,
		StartCash			= e.StartCash,
		Voids				= e.Voids,
		Withdrawals			= e.Withdrawals
	};
	
	public ShiftCountService(IGizmoDbContextProviderConcrete dbContextProvider)
	{
		_dbContextProvider = dbContextProvider;
	}
	
	public async Task<PagedList<ShiftCountModel>> GetAsync(ShiftCountFilter filter, CancellationToken cancellationToken = default)
	{
		using var cx = _dbContextProvider.GetDbNonProxyContext();

		var query = cx.ShiftCounts.AsQueryable();

		// Without a ShiftId, counts from every shift are paged.
		if (filter.ShiftId.HasValue == true)
		{
			query = query.Where(e => e.ShiftId == filter.ShiftId);
		}
		
		var result = await query.PaginateAsync<ShiftCount, ShiftCountModel>(filter, cancellationToken);

		// Only page data is remapped; the cursors pass through unchanged.
		return new(result.Data.Select(e => _mapFunction(e)))
		{
			NextCursor = result.NextCursor,
			PrevCursor = result.PrevCursor
		};
	}
	
	public async Task<ShiftCountModel> GetAsync(int id, CancellationToken cancellationToken = default)
	{
		using var cx = _dbContextProvider.GetDbNonProxyContext();

		await cx.DemandFindAsync<ShiftCount, ShiftCountModel>(id, cancellationToken);
		
		// SingleAsync throws if no row, or more than one, matches the id.
		return _mapFunction(await cx.ShiftCounts
			.Where(e => e.Id == id)
			.SingleAsync(cancellationToken)
		);
	}
}
