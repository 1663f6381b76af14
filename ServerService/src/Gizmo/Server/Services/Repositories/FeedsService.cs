/*
 * Reads feed records from the database as API models, one page at a time. The entity query is
 * paginated by the filter, and each returned entity is converted by FeedEntityToDTO. The page
 * cursors are then copied onto the result list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gizmo.DAL.Contexts;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Text.Json;
using Gizmo.DAL.Entities;
using ServerService;
using System;
namespace Gizmo.Server.Services.Repositories;

[Register(typeof(IFeedsService))]
public sealed class FeedsService : IFeedsService
{
	private readonly IGizmoDbContextProviderConcrete _dbContextProvider;
    private readonly ILogger _logger;
    private readonly IDatabaseLogService _databaseLog;
    public FeedsService(
        IGizmoDbContextProviderConcrete dbContextProvider,
        IDatabaseLogService databaseLogService,
        ILogger<FeedsService> logger)
    {
        _dbContextProvider = dbContextProvider;
        _databaseLog = databaseLogService;
        _logger = logger;
    }
    private ILogger Logger => _logger;

    /// <summary>
    /// Copies Id, Title, Maximum and Url; any other entity fields are not carried into the model.
    /// </summary>
    private static FeedModel FeedEntityToDTO(Feed feed)
    {
        FeedModel newFm = new FeedModel()
        {
            Id = feed.Id,
            Title = feed.Title,
            Maximum = feed.Maximum,
            Url = feed.Url,
        };

        return newFm;
    }
    public async Task<PagedList<FeedModel>> GetFeedsAsync(FeedsFilter filter)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();
       
        // This query is tracked, but the context is disposed when the method returns, so the
        // tracked entities do not outlive the call.
        var query = cx.Feeds.AsQueryable();
        var paged = await query.PaginateAsync<Feed, FeedModel>(filter);

        var c = new List<FeedModel>();
        foreach(var o in paged.Data)
        {
            c.Add(FeedEntityToDTO(o));
        }
        // The cursors from the entity page are copied so that callers can continue paging from
        // this result.
        var l = new PagedList<FeedModel>(c);
        l.PrevCursor = paged.PrevCursor;
        l.NextCursor = paged.NextCursor;
        return l;
    }
}
