/*
 * Lists applications for users one page at a time, or fetches a single application by id, and
 * marks which ones have a stored image. After the page is loaded, one extra query finds which of
 * the page's ids have an AppImage row with non-null Image data, and only those models get an
 * ImageId. The by-id path does the same check for its single entity. Each method uses its own
 * non-proxy context, which is disposed when the method returns.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.Web.Api.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ServerService;

namespace Gizmo.Server.Services.Repositories;

using DAL = Gizmo.DAL.Entities;

[Register(typeof(IUserApplicationsService))]
public sealed class UserApplicationsService : IUserApplicationsService
{
    private readonly IGizmoDbContextProviderConcrete _dbContextProvider;

    private readonly ILogger<UserApplicationsService> _logger;
    private readonly IDatabaseLogService _databaseLog;

    public UserApplicationsService(
            IGizmoDbContextProviderConcrete dbContextProvider,
            IDatabaseLogService databaseLogService,
            ILogger<UserApplicationsService> logger)
    {
        _dbContextProvider = dbContextProvider;

        _databaseLog = databaseLogService;

        _logger = logger;
    }

    private ILogger Logger => _logger;

    #region Conversions

    /// <summary>
    /// ImageId is not set here; both getters fill it afterwards, only when an image exists.
    /// </summary>
    private static UserApplicationModel UserApplicationEntityToDTO(DAL.App application)
    {
        return new UserApplicationModel
        {
            Id = application.Id,
            ApplicationCategoryId = application.AppCategoryId,
            Title = application.Title,
            Description = application.Description,
            PublisherId = application.PublisherId,
            DeveloperId = application.DeveloperId,
            DefaultExecutableId = application.DefaultExecutableId,
            AddDate = application.CreatedTime,
            ReleaseDate = application.ReleaseDate
        };
    }

    #endregion

    #region UserApplications

    public async Task<PagedList<UserApplicationModel>> GetUserApplicationsAsync(
            int userId,
            int? hostGroupId,
            UserApplicationsFilter filter,
            CancellationToken ct = default)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();

        var query = cx.Applications.AsQueryable();

        // Reads one page of applications as the filter directs, together with the cursors for its
        // neighbours.
        var result = await query.PaginateAsync<DAL.App, UserApplicationModel>(filter);

        // The ids of the loaded page are used by the image query below as its Contains list.
        var appIds = result.Data.Select(a => a.Id);

        // One query checks the images for the whole page; for example, with page ids 3, 5 and 8
        // and image data stored only for 5, this returns [5].
        var withImages = await cx.AppImage.Where(a => appIds.Contains(a.Id) && a.Image != null)
            .Select(a => a.Id)
            .ToListAsync();

        var data = new List<UserApplicationModel>();

        foreach (var app in result.Data!)
        {
            var dto = UserApplicationEntityToDTO(app);

            // With the list [5] from the example, only the model with Id 5 gets an ImageId, and
            // models 3 and 8 keep a null ImageId.
            if (withImages.Contains(dto.Id))
            {
                // The image row is keyed by the application id, so the ImageId equals the
                // application id.
                dto.ImageId = dto.Id; //Only sets image on existant images for better performance
            }

            data.Add(dto);
        }

        // The models are returned in page order, with the cursors copied from the pagination
        // result.
        return new PagedList<UserApplicationModel>(data)
        {
            PrevCursor = result.PrevCursor,
            NextCursor = result.NextCursor
        };
    }

    public async Task<UserApplicationModel?> GetUserApplicationByIdAsync(
            int userId,
            int? hostGroupId,
            int id,
            CancellationToken ct = default)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();

        var query = cx.Applications.Where(a => a.Id == id);

        var entity = await query.FirstOrDefaultAsync(ct);

        if (entity == null)
        {
            // An unknown id throws here, so a null result never reaches the caller.
            throw new EntityNotFoundException(id, typeof(UserApplicationModel));
        }

        var dto = UserApplicationEntityToDTO(entity);

        // The cast to int? makes FirstOrDefault return null when there is no image row with data,
        // which leaves ImageId unset; otherwise ImageId equals the application id.
        dto.ImageId = cx.AppImage.Where(a => a.Id == entity.Id && a.Image != null)
            .Select(a => (int?)a.Id).FirstOrDefault(); //Sets image on existant images for better performance

        return dto;
    }

    #endregion
}
