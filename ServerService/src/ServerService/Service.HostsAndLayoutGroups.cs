/*
 * Exposes create, read, update and delete operations for host layout groups and hosts, plus delete
 * for icons, and maps invoice payments to their API model. Each public method opens its own
 * non-proxy database context with GetDbNonProxyContext and disposes it when the method returns.
 * Reads query entities, map them through the private EntityToDTO converters while the context is
 * still open, and wrap paged results with the cursors returned by PaginateAsync. Writes build
 * fresh entities through the DTOToEntity converters and attach them with an explicit EntityState.
 * Missing rows raise EntityNotFoundException and duplicate names or MAC addresses raise
 * NonUniqueEntityValueException.
 */
using System.ComponentModel.Composition;
using System.Resources;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Web;
using Serilog;
using Serilog.Context;
using System.Data;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Localization;
using Microsoft.Net.Http.Headers;
using System.Collections.Concurrent;
using MySqlConnector;
using System.Net.Http.Json;
using Microsoft.Extensions.Caching.Memory;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Gizmo.Web.Api.Models.Abstractions;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ServerService;

public partial class Service : IApplicationExecutablesRepository, IProductsRepository, Microsoft.Extensions.Hosting.IHostedService, IGizmoService, IHostService, IGizmoServiceLog
    , ILicenseManagmentService, IConfigurableService, IUserService, Gizmo.DAL.IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService
    , Gizmo.DAL.IDBRepository, Gizmo.DAL.Contexts.IGizmoDbContextProviderConcrete, Gizmo.Server.Services.Repositories.IEventSource, Gizmo.Server.Services.IClientEventMessageProcessorService, Gizmo.Server.Services.Repositories.IDatabaseLogService, Gizmo.Server.Services.Repositories.IDatabaseTransactionsService
{
    #region Icons

    public async Task<Gizmo.Web.Api.Models.DeleteResult> DeleteHostIconAsync(int id)
    {
        using var cx = GetDbNonProxyContext();

        // The existence check turns a missing id into EntityNotFoundException. Without it, the
        // stub delete below would reach SaveChanges, and EF Core reports zero affected rows as a
        // concurrency exception.
        var check = await cx.Icons.Where(a => a.Id == id).AnyAsync();

        if (!check)
        {
            throw new Gizmo.DAL.EntityNotFoundException(id, typeof(Gizmo.Web.Api.Models.HostIconModel));
        }

        // Attaches a key-only stub marked Deleted, so EF Core issues a DELETE by id without
        // loading the row first.
        cx.Entry(new Gizmo.DAL.Entities.Icon() { Id = id }).State = EntityState.Deleted;

        await cx.SaveChangesAsync();

        return new Gizmo.Web.Api.Models.DeleteResult();
    }

    #endregion

    #region HostLayoutGroup

    /// <summary>
    /// Copies Id, Name and DisplayOrder. Layouts are mapped only when includeLayouts is true, which
    /// relies on the caller having added Include(a =&gt; a.Layouts) to the query.
    /// </summary>
    private static Gizmo.Web.Api.Models.HostLayoutGroupModel HostLayoutGroupEntityToDTO(Gizmo.DAL.Entities.HostLayoutGroup hostLayoutGroup, bool includeImage, bool includeLayouts)
    {
        var model = new Gizmo.Web.Api.Models.HostLayoutGroupModel
        {
            Id = hostLayoutGroup.Id,
        };

        model.Name = hostLayoutGroup.Name;
        model.DisplayOrder = hostLayoutGroup.DisplayOrder;
        if (includeLayouts)
        {
            model.HostLayouts = hostLayoutGroup.Layouts
                .Select(a => new Gizmo.Web.Api.Models.HostLayoutModel()
                {
                    Id = a.Id,
                    HostLayoutGroupId = a.HostLayoutGroupId,
                    HostId = a.HostId,
                    X = a.X,
                    Y = a.Y,
                    Height = a.Height,
                    Width = a.Width,
                    IsHidden = a.IsHidden,
                })
                .ToList();
        }

        return model;
    }

    /// <summary>
    /// The Id is copied only when the model carries an integer identifier, as update models do.
    /// Create models leave it at the default so the database assigns the key on insert.
    /// </summary>
    private static Gizmo.DAL.Entities.HostLayoutGroup HostLayoutGroupDTOToEntity(Gizmo.Web.Api.Models.Abstractions.IHostLayoutGroupModel hostLayoutGroup)
    {
        var entity = new Gizmo.DAL.Entities.HostLayoutGroup();

        if (hostLayoutGroup is Gizmo.Web.Api.Models.Abstractions.IModelIntIdentifier idIdentifier)
        {
            entity.Id = idIdentifier.Id;
        }

        entity.Name = hostLayoutGroup.Name;
        entity.DisplayOrder = hostLayoutGroup.DisplayOrder;

        return entity;
    }

    public async Task<Gizmo.Web.Api.Models.PagedList<Gizmo.Web.Api.Models.HostLayoutGroupModel>> GetHostLayoutGroupsAsync(Gizmo.Web.Api.Models.HostLayoutGroupsFilter filter)
    {
        // Expand options are matched case-insensitively. A null Expand list yields false rather
        // than throwing.
        var includeImage = filter.Expand?.Any(a => a.Equals(EXPAND_OPTION_HOST_LAYOUT_GROUP_IMAGE, StringComparison.OrdinalIgnoreCase)) ?? false;
        var includeLayouts = filter.Expand?.Any(a => a.Equals(EXPAND_OPTION_HOST_LAYOUT_GROUP_LAYOUTS, StringComparison.OrdinalIgnoreCase)) ?? false;

        using var cx = GetDbNonProxyContext();

        var model = cx.HostLayoutGroups.AsQueryable();

        if (includeImage)
        {
            model = model.Include(a => a.Image);
        }

        if (includeLayouts)
        {
            model = model.Include(a => a.Layouts);
        }

        if (!string.IsNullOrEmpty(filter.LayoutGroupName))
        {
            // Matches any group whose name contains the filter text as a substring. GetHostsAsync,
            // by contrast, filters host names by exact equality.
            model = model.Where(a => a.Name.Contains(filter.LayoutGroupName));
        }

        // PaginateAsync applies the filter's paging settings to the composed query and returns one
        // page of entities along with the next and previous cursors.
        var pageResult = await model.PaginateAsync<Gizmo.DAL.Entities.HostLayoutGroup, Gizmo.Web.Api.Models.HostLayoutGroupModel>(filter);

        var list = new List<Gizmo.Web.Api.Models.HostLayoutGroupModel>();

        // The page is already materialised here, and mapping happens before the context is
        // disposed at the end of the method.
        foreach (var status in pageResult.Data)
        {
            list.Add(HostLayoutGroupEntityToDTO(status, includeImage, includeLayouts));
        }

        var dataList = new Gizmo.Web.Api.Models.PagedList<Gizmo.Web.Api.Models.HostLayoutGroupModel>(list) { NextCursor = pageResult.NextCursor, PrevCursor = pageResult.PrevCursor, };

        return dataList;
    }

    public async Task<Gizmo.Web.Api.Models.HostLayoutGroupModel> GetHostLayoutGroupByIdAsync(int id, Gizmo.Web.Api.Models.ModelFilterOptions options)
    {
        var includeImage = options.Expand?.Any(a => a.Equals(EXPAND_OPTION_HOST_LAYOUT_GROUP_IMAGE, StringComparison.OrdinalIgnoreCase)) ?? false;
        var includeLayouts = options.Expand?.Any(a => a.Equals(EXPAND_OPTION_HOST_LAYOUT_GROUP_LAYOUTS, StringComparison.OrdinalIgnoreCase)) ?? false;
        using var cx = GetDbNonProxyContext();

        var model = cx.HostLayoutGroups.Where(a => a.Id == id);
        if (includeImage)
        {
            model = model.Include(a => a.Image);
        }

        if (includeLayouts)
        {
            model = model.Include(a => a.Layouts);
        }

        // Only one row can match the id filter. A null result means the group does not exist and
        // is reported as not found.
        var status = await model.FirstOrDefaultAsync();

        if (status == null)
        {
            throw new Gizmo.DAL.EntityNotFoundException(id, typeof(Gizmo.Web.Api.Models.HostLayoutGroupModel));
        }

        var item = HostLayoutGroupEntityToDTO(status, includeImage, includeLayouts);

        return item;
    }

    public async Task<Gizmo.Web.Api.Models.CreateResult> CreateHostLayoutGroupAsync(Gizmo.Web.Api.Models.HostLayoutGroupModelCreate item)
    {
        var entity = HostLayoutGroupDTOToEntity(item);

        using var cx = GetDbNonProxyContext();

        // Names must be unique and are compared by exact equality. The check runs before insert so
        // a duplicate is rejected with a specific exception.
        var exists = await cx.HostLayoutGroups.Where(a => a.Name == item.Name).AnyAsync();

        if (exists)
        {
            throw new Gizmo.DAL.NonUniqueEntityValueException(nameof(Gizmo.DAL.Entities.HostLayoutGroup.Name), item.Name, typeof(Gizmo.Web.Api.Models.HostLayoutGroupModelCreate));
        }

        cx.HostLayoutGroups.Add(entity);

        // SaveChanges writes the database-generated key back into entity.Id, which is then
        // returned in the CreateResult.
        await cx.SaveChangesAsync();

        var result = new Gizmo.Web.Api.Models.CreateResult()
        {
            Id = entity.Id,
        };

        return result;
    }

    public async Task<Gizmo.Web.Api.Models.UpdateResult> UpdateHostLayoutGroupAsync(Gizmo.Web.Api.Models.HostLayoutGroupModelUpdate item)
    {
        var entity = HostLayoutGroupDTOToEntity(item);

        using var cx = GetDbNonProxyContext();

        // The group's own id is excluded, so saving a group under its current name passes. For
        // example, updating group 5 named A to A succeeds, but if group 7 is already named A, the
        // update throws.
        var exists = await cx.HostLayoutGroups.Where(a => a.Name == item.Name && a.Id != item.Id).AnyAsync();

        if (exists)
        {
            throw new Gizmo.DAL.NonUniqueEntityValueException(nameof(Gizmo.DAL.Entities.HostLayoutGroup.Name), item.Name, typeof(Gizmo.Web.Api.Models.HostLayoutGroupModelUpdate));
        }

        // The new, untracked entity is attached as Modified, so every mapped scalar property is
        // written from the request. There is no existence check, so if no row has this id, EF Core
        // reports zero affected rows as a concurrency exception.
        cx.Entry(entity).State = EntityState.Modified;

        await cx.SaveChangesAsync();

        return new Gizmo.Web.Api.Models.UpdateResult();
    }

    public async Task<Gizmo.Web.Api.Models.DeleteResult> DeleteHostLayoutGroupAsync(int id)
    {
        using var cx = GetDbNonProxyContext();

        var check = await cx.HostLayoutGroups.Where(a => a.Id == id).AnyAsync();

        if (!check)
        {
            throw new Gizmo.DAL.EntityNotFoundException(id, typeof(Gizmo.Web.Api.Models.HostLayoutGroupModel));
        }

        // Same key-only stub delete as for icons, reached only after the existence check above.
        cx.Entry(new Gizmo.DAL.Entities.HostLayoutGroup() { Id = id }).State = EntityState.Deleted;

        await cx.SaveChangesAsync();

        return new Gizmo.Web.Api.Models.DeleteResult();
    }

    #endregion

    #region Hosts
    /// <summary>
    /// Folds the State flags into two booleans and picks HostType and the nested model from the
    /// entity's runtime subtype. For example, State OutOfOrder|Locked gives both IsOutOfOrder and
    /// IsLocked true.
    /// </summary>
    private Gizmo.Web.Api.Models.HostModel HostEntityToDTO(Gizmo.DAL.Entities.Host host)
    {


        var model = new Gizmo.Web.Api.Models.HostModel
        {
            Id = host.Id,
        };

        model.Number = host.Number;
        model.Name = host.Name;
        model.HostGroupId = host.HostGroupId;
        model.IsOutOfOrder = host.State.HasFlag(SharedLib.HostState.OutOfOrder);
        model.IsLocked = host.State.HasFlag(SharedLib.HostState.Locked);
        model.IconId = host.IconId;

        model.IsDeleted = host.IsDeleted;


        // An entity that is neither subtype leaves HostType at its default, and both HostComputer
        // and HostEndpoint stay unset.
        if (host is Gizmo.DAL.Entities.HostComputer hostComputer)
        {
            model.HostType = Gizmo.HostType.Computer;

            model.HostComputer = new Gizmo.Web.Api.Models.HostModelComputer
            {
                WindowsName = hostComputer.Hostname,
                MacAddress = hostComputer.MACAddress,
            };
        }
        if (host is Gizmo.DAL.Entities.HostEndpoint hostEndpoint)
        {
            model.HostType = Gizmo.HostType.Endpoint;

            model.HostEndpoint = new Gizmo.Web.Api.Models.HostModelEndpoint
            {
                MaximumUsers = hostEndpoint.MaximumUsers,
            };
        }

        return model;
    }

    /// <summary>
    /// hostType selects the concrete subclass, and the matching nested model on the request must be
    /// non-null because it is dereferenced directly. Only Computer and Endpoint produce an entity.
    /// </summary>
    private Gizmo.DAL.Entities.Host HostDTOToEntity(Gizmo.Web.Api.Models.Abstractions.IHostModel host, Gizmo.HostType hostType)
    {
        Gizmo.DAL.Entities.Host entity = null;

        if (hostType == Gizmo.HostType.Computer)
        {
            entity = new Gizmo.DAL.Entities.HostComputer();
            var computer = (Gizmo.DAL.Entities.HostComputer)entity;
            computer.Hostname = host.HostComputer.WindowsName;
            computer.MACAddress = host.HostComputer.MacAddress;
        }
        if (hostType == Gizmo.HostType.Endpoint)
        {
            entity = new Gizmo.DAL.Entities.HostEndpoint();
            var endpoint = (Gizmo.DAL.Entities.HostEndpoint)entity;
            endpoint.MaximumUsers = host.HostEndpoint.MaximumUsers;
        }

        if (host is Gizmo.Web.Api.Models.Abstractions.IModelIntIdentifier idIdentifier)
        {
            entity.Id = idIdentifier.Id;
        }
        entity.Number = host.Number;
        entity.Name = host.Name;
        entity.HostGroupId = host.HostGroupId;

        // State starts from the new entity's default and only these two flags are OR-ed in. The
        // stored state is therefore rebuilt from the request alone, and a false flag is simply not
        // set.
        if (host.IsOutOfOrder)
        {
            entity.State |= SharedLib.HostState.OutOfOrder;
        }

        if (host.IsLocked)
        {
            entity.State |= SharedLib.HostState.Locked;
        }

        entity.IconId = host.IconId;

        entity.IsDeleted = host.IsDeleted;

        return entity;
    }

    public async Task<Gizmo.Web.Api.Models.PagedList<Gizmo.Web.Api.Models.HostModel>> GetHostsAsync(Gizmo.Web.Api.Models.HostsFilter filter)
    {
        using var cx = GetDbNonProxyContext();

        var model = cx.Hosts.AsQueryable();

        // Exact name match, applied only when a host name is given.
        if (!String.IsNullOrEmpty(filter.HostName))
        {
            model = model.Where(a => a.Name == filter.HostName);
        }


        // A null IsDeleted returns both deleted and non-deleted hosts. True or false restricts the
        // result to that state.
        if (filter.IsDeleted != null)
        {
            model = model.Where(a => a.IsDeleted == filter.IsDeleted);
        }

        var pageResult = await model.PaginateAsync<Gizmo.DAL.Entities.Host, Gizmo.Web.Api.Models.HostModel>(filter);

        var list = new List<Gizmo.Web.Api.Models.HostModel>();

        foreach (var host in pageResult.Data)
        {
            list.Add(HostEntityToDTO(host));
        }

        var dataList = new Gizmo.Web.Api.Models.PagedList<Gizmo.Web.Api.Models.HostModel>(list) { NextCursor = pageResult.NextCursor, PrevCursor = pageResult.PrevCursor, };

        return dataList;
    }


    public async Task<Gizmo.Web.Api.Models.HostModel> GetHostByIdAsync(int id)
    {
        using var cx = GetDbNonProxyContext();

        var model = cx.Hosts.Where(a => a.Id == id);


        var host = await model.FirstOrDefaultAsync();


        if (host == null)
        {
            throw new Gizmo.DAL.EntityNotFoundException(id, typeof(Gizmo.Web.Api.Models.HostModel));
        }

        var item = HostEntityToDTO(host);

        return item;
    }

    public async Task<Gizmo.Web.Api.Models.CreateResult> CreateHostAsync(Gizmo.Web.Api.Models.HostModelCreate item)
    {
        // The nested payload for the requested type must be present before mapping, because
        // HostDTOToEntity reads its fields without a null check.
        if (item.HostType == Gizmo.HostType.Computer && item.HostComputer == null)
        {
            throw new Gizmo.Server.Exceptions.InvalidPropertyException(nameof(Gizmo.Web.Api.Models.HostModelCreate.HostComputer), $"Field {nameof(Gizmo.Web.Api.Models.HostModelCreate.HostComputer)} is required.");
        }
        if (item.HostType == Gizmo.HostType.Endpoint && item.HostEndpoint == null)
        {
            throw new Gizmo.Server.Exceptions.InvalidPropertyException(nameof(Gizmo.Web.Api.Models.HostModelCreate.HostEndpoint), $"Field {nameof(Gizmo.Web.Api.Models.HostModelCreate.HostEndpoint)} is required.");
        }

        var entity = HostDTOToEntity(item, item.HostType);

        using var cx = GetDbNonProxyContext();

        // HostGroupId is optional and is validated against existing groups only when it is set.
        if (item.HostGroupId != null)
        {
            var groupExists = await cx.HostGroups.Where(a => a.Id == item.HostGroupId).AnyAsync();

            if (!groupExists)
            {
                throw new Gizmo.DAL.EntityNotFoundException(item.HostGroupId.Value, typeof(Gizmo.Web.Api.Models.HostGroupModel));
            }
        }

        // MAC addresses must be unique across all host computers. This query has no IsDeleted
        // filter, so soft-deleted hosts also block reuse of their MAC address.
        if (item.HostComputer != null)
        {
            var macExists = await cx.HostComputers.Where(a => a.MACAddress == item.HostComputer.MacAddress).AnyAsync();

            if (macExists)
            {
                throw new Gizmo.DAL.NonUniqueEntityValueException(nameof(Gizmo.Web.Api.Models.HostModelComputer.MacAddress), item.HostComputer.MacAddress, typeof(Gizmo.Web.Api.Models.HostModelCreate));
            }
        }

        // The entity is added through the Hosts set, and EF Core persists it as whichever subtype
        // it is at runtime.
        cx.Hosts.Add(entity);

        await cx.SaveChangesAsync();

        var result = new Gizmo.Web.Api.Models.CreateResult()
        {
            Id = entity.Id
        };

        return result;
    }

    public async Task<Gizmo.Web.Api.Models.UpdateResult> UpdateHostAsync(Gizmo.Web.Api.Models.HostModelUpdate item)
    {


        using var cx = GetDbNonProxyContext();

        if (item.HostGroupId != null)
        {
            var groupExists = await cx.HostGroups.Where(a => a.Id == item.HostGroupId).AnyAsync();

            if (!groupExists)
            {
                throw new Gizmo.DAL.EntityNotFoundException(item.HostGroupId.Value, typeof(Gizmo.Web.Api.Models.HostGroupModel));
            }
        }

        var model = cx.Hosts.Where(a => a.Id == item.Id);

        var dbHost = await model.FirstOrDefaultAsync();

        if (dbHost == null)
        {
            throw new Gizmo.DAL.EntityNotFoundException(item.Id, typeof(Gizmo.Web.Api.Models.HostModel));
        }

        // The existing row is loaded only to read its stored type.
        var hostEntryEntity = cx.Entry(dbHost);

        // Detaching the loaded host frees its key in the change tracker. Otherwise, attaching the
        // second instance with the same id below would fail with an identity conflict.
        hostEntryEntity.State = EntityState.Detached;

        // The host type comes from the stored row, not the request, so an update cannot switch a
        // computer to an endpoint. Any host that is not an endpoint is treated as a computer.
        var hostTypeFromDB = Gizmo.HostType.Computer;

        if (dbHost is Gizmo.DAL.Entities.HostEndpoint)
            hostTypeFromDB = Gizmo.HostType.Endpoint;


        if (hostTypeFromDB == Gizmo.HostType.Computer && item.HostComputer == null)
        {
            throw new Gizmo.Server.Exceptions.InvalidPropertyException(nameof(Gizmo.Web.Api.Models.HostModelUpdate.HostComputer), $"Field {nameof(Gizmo.Web.Api.Models.HostModelUpdate.HostComputer)} is required.");
        }
        if (hostTypeFromDB == Gizmo.HostType.Endpoint && item.HostEndpoint == null)
        {
            throw new Gizmo.Server.Exceptions.InvalidPropertyException(nameof(Gizmo.Web.Api.Models.HostModelUpdate.HostEndpoint), $"Field {nameof(Gizmo.Web.Api.Models.HostModelUpdate.HostEndpoint)} is required.");
        }

        // Mapping uses the stored type, so the nested payload checked just above is the one that
        // gets read.
        var entity = HostDTOToEntity(item, hostTypeFromDB);

        var entityEntryEntity = cx.Entry(entity);

        // All mapped properties are marked modified, including IsDeleted taken from the request,
        // so an update can also restore a soft-deleted host.
        entityEntryEntity.State = EntityState.Modified;

        await cx.SaveChangesAsync();

        return new Gizmo.Web.Api.Models.UpdateResult();
    }

    public async Task<Gizmo.Web.Api.Models.DeleteResult> DeleteHostAsync(int id)
    {
        using var cx = GetDbNonProxyContext();

        var model = cx.Hosts.Where(a => a.Id == id);

        var host = await model.FirstOrDefaultAsync();

        if (host == null)
        {
            throw new Gizmo.DAL.EntityNotFoundException(id, typeof(Gizmo.Web.Api.Models.HostModel));
        }

        // Soft delete keeps the row and only sets IsDeleted. The host was loaded by this context,
        // so the change is tracked and saved without an explicit state change.
        host.IsDeleted = true;

        await cx.SaveChangesAsync();

        return new Gizmo.Web.Api.Models.DeleteResult();
    }
    #endregion

    /// <summary>
    /// Reads Payment for the method and amounts, so the Payment navigation must be loaded on the
    /// entity passed in. Date and OperatorId come from the record's creation time and creator.
    /// </summary>
    private Gizmo.Web.Api.Models.InvoicePaymentModel InvoicePaymentEntityToDTO(Gizmo.DAL.Entities.InvoicePayment invoicePayment)
    {
        var model = new Gizmo.Web.Api.Models.InvoicePaymentModel
        {
            Id = invoicePayment.Id,
        };
        model.Date = invoicePayment.CreatedTime;
        model.InvoiceId = invoicePayment.InvoiceId;
        model.PaymentMethodId = invoicePayment.Payment.PaymentMethodId;
        model.Amount = invoicePayment.Payment.Amount;
        model.AmountReceived = invoicePayment.Payment.AmountReceived;
        model.OperatorId = invoicePayment.CreatedById;
        model.ShiftId = invoicePayment.ShiftId;
        model.RegisterId = invoicePayment.RegisterId;

        return model;
    }




}
