/*
 * Converts application entities to and from API models, and offers paged listing, lookup by id,
 * create and update for applications. Every public method opens and disposes its own context.
 * Create gives each application a new server-side Guid, and update writes all mapped columns
 * except Guid.
 */
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Gizmo.Server;
using Gizmo.Server.Exceptions;
using Gizmo.Web.Api.Models;
using Gizmo.Web.Api.Models.Abstractions;
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;

namespace ServerService;

partial class Service
{
    private static ApplicationModel ApplicationEntityToDTO(App app) => new ApplicationModel
    {
        Id = app.Id,
        Guid = app.Guid,
        Title = app.Title,
        Description = app.Description,
        Version = app.Version,
        ApplicationCategoryId = app.AppCategoryId,
        DeveloperId = app.DeveloperId,
        PublisherId = app.PublisherId,
        AgeRating = app.AgeRating,
        ReleaseDate = app.ReleaseDate,
        DefaultExecutableId = app.DefaultExecutableId
    };

    /// <summary>
    /// Id is copied only for models that implement IModelIntIdentifier; otherwise it is 0. Guid is
    /// deliberately absent, and create or update handle it.
    /// </summary>
    private static App ApplicationDTOToEntity(IApplicationModel app) => new App
    {
        Id = (app as IModelIntIdentifier)?.Id ?? 0,
        Title = app.Title,
        Description = app.Description,
        Version = app.Version,
        AppCategoryId = app.ApplicationCategoryId,
        DeveloperId = app.DeveloperId,
        PublisherId = app.PublisherId,
        AgeRating = app.AgeRating,
        ReleaseDate = app.ReleaseDate,
        DefaultExecutableId = app.DefaultExecutableId
    };

    public async Task<PagedList<ApplicationModel>> GetApplicationsAsync(ApplicationsFilter filter)
    {
        using var cx = GetDbNonProxyContext();
        var query = cx.Applications.AsQueryable();

        if (!string.IsNullOrEmpty(filter.ApplicationTitle))
            query = query.Where(a => a.Title.Contains(filter.ApplicationTitle));

        // The category filter applies only when CategoryId has a value, and it combines with the
        // title filter. For example, title "War" with category 3 keeps only category-3
        // applications whose title contains "War".
        if (filter.CategoryId.HasValue)
            query = query.Where(a => a.AppCategoryId == filter.CategoryId);

        var pl = await Pagination.PaginateAsync(query, filter);

        var dtos = new List<ApplicationModel>();
        foreach (var app in pl.Data)
            dtos.Add(ApplicationEntityToDTO(app));

        return new PagedList<ApplicationModel>(dtos)
        {
            PrevCursor = pl.PrevCursor,
            NextCursor = pl.NextCursor
        };
    }

    public async Task<ApplicationModel> GetApplicationByIdAsync(int id)
    {
        using var cx = GetDbNonProxyContext();
        // An unknown id throws EntityNotFoundException instead of returning null.
        var app = await cx.Applications.Where(a => a.Id == id).FirstOrDefaultAsync();

        if (app == null)
            throw new EntityNotFoundException(id, typeof(ApplicationModel));

        return ApplicationEntityToDTO(app);
    }

    public async Task<CreateResult> CreateApplicationAsync(ApplicationModelCreate item)
    {
        var entity = ApplicationDTOToEntity(item);
        // The Guid is generated on the server for each new application, never taken from the
        // request.
        entity.Guid = Guid.NewGuid();

        using var cx = GetDbNonProxyContext();
        cx.Applications.Add(entity);
        await cx.SaveChangesAsync();

        return new CreateResult
        {
            Id = entity.Id
        };
    }

    public async Task<UpdateResult> UpdateApplicationAsync(ApplicationModelUpdate item)
    {
        var app = ApplicationDTOToEntity(item);

        using var cx = GetDbNonProxyContext();
        // The converted entity is attached as Modified, so all mapped columns are overwritten
        // without loading the row. Guid is excluded because the converted entity does not carry
        // the stored value.
        cx.Entry(app).State = EntityState.Modified;
        cx.Entry(app).Property(a => a.Guid).IsModified = false;

        await cx.SaveChangesAsync();
        return new UpdateResult();
    }
}
