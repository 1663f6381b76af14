/*
 * Reads news entries from the database and returns them as NewsModel objects, either as a
 * cursor-paged list filtered by an optional date range or as a single entry looked up by id. Each
 * method opens its own non-proxy database context and disposes it when the method returns. Both
 * methods map entities through the same static converter.
 */
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using ServerService;
using SharedLib;
using Task = System.Threading.Tasks.Task;

// ReSharper disable PossibleInvalidOperationException
// ReSharper disable RedundantCast

namespace Gizmo.Server.Services.Repositories;

/// <inheritdoc />
[Register(typeof(INewsService))]
public sealed class NewsService : INewsService
{
    private readonly IGizmoDbContextProviderConcrete _dbContextProvider;
    private readonly ILogger _logger;
    private readonly IDatabaseLogService _databaseLog;

    private ILogger Logger => _logger;

    public NewsService(IGizmoDbContextProviderConcrete dbContextProvider, IDatabaseLogService databaseLogService, ILogger<NewsService> logger)
    {
        _dbContextProvider = dbContextProvider;
        _databaseLog = databaseLogService;
        _logger = logger;
    }

    /// <summary>
    /// BackgroundUrl is exposed as ThumbnailUrl, and IsCustomTemplate is true only when the
    /// IsCustomTemplate bit is set in Options.
    /// </summary>
    private static NewsModel NewEntityToDTO(News news)
    {
        var result = new NewsModel()
        {
            Id = news.Id,
            Title = news.Title,
            Data = news.Data,
            StartDate = news.StartDate,
            EndDate = news.EndDate,
            Url = news.Url,
            MediaUrl = news.MediaUrl,
            ThumbnailUrl = news.BackgroundUrl,
            IsCustomTemplate = news.Options.HasFlag(NewsOptions.IsCustomTemplate)
        };

        return result;
    }

    public async Task<PagedList<NewsModel>> GetNewsAsync(NewsFilter filter)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();

        var resultFilter = cx.News.AsQueryable();

        // Entries with no StartDate always pass this filter; with a filter start of X, an entry
        // starting on or after X is kept, and an entry starting before X is dropped.
        if (filter.StartDate.HasValue)
        {
            resultFilter = resultFilter.Where(a => a.StartDate >= filter.StartDate || a.StartDate == null);
        }

        if (filter.EndDate.HasValue)
        {
            resultFilter = resultFilter.Where(a => a.EndDate <= filter.EndDate || a.EndDate == null);
        }

        // The paging and cursor logic runs against the entity query, so only one page of entities
        // is loaded before the mapping below runs in memory.
        var paginateResult = await resultFilter.PaginateAsync<News, NewsModel>(filter);

        var news = new List<NewsModel>();

        foreach (var newsEntity in paginateResult.Data)
        {
            news.Add(NewEntityToDTO(newsEntity));
        }

        // The paging cursors are copied across unchanged, so a caller can pass them back to fetch
        // the neighbouring page.
        var newsResult = new PagedList<NewsModel>(news)
        {
            PrevCursor = paginateResult.PrevCursor,
            NextCursor = paginateResult.NextCursor
        };

        return newsResult;
    }

    public async Task<NewsModel> GetNewsByIdAsync(int id, CancellationToken ct = default)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();

        var result = await cx.News.Where(a => a.Id == id).FirstOrDefaultAsync(ct);
        // A missing id raises EntityNotFoundException tagged with the NewsModel type instead of
        // returning null.
        if (result is null)
        {
            throw new EntityNotFoundException(id, typeof(NewsModel));
        }

        var newsModel = NewEntityToDTO(result);
        return newsModel;
    }
}
