/*
 * Converts license entities to and from API models, and offers paged listing, lookup by id,
 * create, update and delete for licenses. Each public method opens its own context through
 * GetDbNonProxyContext and disposes it when the method returns. The server assigns a new Guid on
 * create, and update leaves the stored Guid unchanged. Lookup and delete throw
 * EntityNotFoundException for an unknown id.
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
    private static ApplicationLicenseModel ApplicationLicenseEntityToDTO(License license) => new ApplicationLicenseModel
    {
        Id = license.Id,
        Guid = license.Guid,
        Name = license.Name,
        Plugin = license.Plugin,
        Assembly = license.Assembly
    };

    /// <summary>
    /// Id is copied only when the model implements IModelIntIdentifier; otherwise it stays 0. Guid
    /// is never taken from the model, so callers must set or protect it themselves.
    /// </summary>
    private static License ApplicationLicenseDTOToEntity(IApplicationLicenseModel license) => new License
    {
        Id = (license as IModelIntIdentifier)?.Id ?? 0,
        Name = license.Name,
        Plugin = license.Plugin,
        Assembly = license.Assembly
    };

    public async Task<PagedList<ApplicationLicenseModel>> GetApplicationLicensesAsync(ApplicationLicensesFilter filter)
    {
        using var cx = GetDbNonProxyContext();
        var query = cx.Licenses.AsQueryable();

        // A null or empty name applies no filter; otherwise only licenses whose name contains the
        // text are kept.
        if (!string.IsNullOrEmpty(filter.LicenseName))
            query = query.Where(a => a.Name.Contains(filter.LicenseName));

        var pl = await Pagination.PaginateAsync(query, filter);

        var dtos = new List<ApplicationLicenseModel>();
        foreach (var license in pl.Data)
            dtos.Add(ApplicationLicenseEntityToDTO(license));

        // The page's cursors are carried over unchanged, so clients can keep paging over the
        // converted models.
        return new PagedList<ApplicationLicenseModel>(dtos)
        {
            PrevCursor = pl.PrevCursor,
            NextCursor = pl.NextCursor
        };
    }

    public async Task<ApplicationLicenseModel> GetApplicationLicenseByIdAsync(int id)
    {
        using var cx = GetDbNonProxyContext();
        var license = await cx.Licenses.Where(a => a.Id == id).FirstOrDefaultAsync();

        if (license == null)
            throw new EntityNotFoundException(id, typeof(ApplicationLicenseModel));

        return ApplicationLicenseEntityToDTO(license);
    }

    public async Task<CreateResult> CreateApplicationLicenseAsync(ApplicationLicenseModelCreate item)
    {
        var entity = ApplicationLicenseDTOToEntity(item);
        entity.Guid = Guid.NewGuid();

        using var cx = GetDbNonProxyContext();
        cx.Licenses.Add(entity);
        await cx.SaveChangesAsync();

        // entity.Id is read after SaveChangesAsync, which fills in the generated key on the
        // tracked entity.
        return new CreateResult
        {
            Id = entity.Id
        };
    }

    public async Task<UpdateResult> UpdateApplicationLicenseAsync(ApplicationLicenseModelUpdate item)
    {
        var license = ApplicationLicenseDTOToEntity(item);

        using var cx = GetDbNonProxyContext();
        // The entity built from the model is attached as Modified, so every column is written
        // without first loading the row. Guid is excluded because the mapped entity leaves it
        // unset, and writing it would overwrite the stored value.
        cx.Entry(license).State = EntityState.Modified;
        cx.Entry(license).Property(a => a.Guid).IsModified = false;

        await cx.SaveChangesAsync();
        return new UpdateResult();
    }

    public async Task<DeleteResult> DeleteApplicationLicenseAsync(int id)
    {
        using var cx = GetDbNonProxyContext();
        var exists = await cx.Licenses.Where(a => a.Id == id).AnyAsync();

        if (!exists)
            throw new EntityNotFoundException(id, typeof(ApplicationLicenseModel));

        // A stub entity that carries only the key is marked Deleted, so the row is removed without
        // loading it. The AnyAsync check above turns a missing id into EntityNotFoundException
        // instead of a failed save.
        cx.Entry(new License() { Id = id }).State = EntityState.Deleted;
        await cx.SaveChangesAsync();
        return new DeleteResult();
    }
}
