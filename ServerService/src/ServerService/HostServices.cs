/*
 * Implements the host-related service operations for devices, device-to-host links, host groups
 * and host icons. Each public operation opens its own non-proxy database context and disposes it
 * when the method returns, so no tracked state is shared between calls. Reads page or load
 * entities and turn them into API models through the static mapping helpers. Writes either load
 * and check rows first, or attach a constructed entity and set its state so EF issues an UPDATE or
 * DELETE without reloading. Failed checks throw exceptions; the result objects carry only the new
 * key on create.
 */
#pragma warning disable IDE0090

using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.Web;
using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Web.Api.Models;
using Gizmo.Web.Api.Models.Abstractions;
using Microsoft.AspNetCore.Http.Connections.Features;
using Microsoft.AspNetCore.SignalR;
using Serilog;
using SharedLib;

namespace ServerService;

public partial interface IHostService : IGizmoServiceProvider
{
    Task<PagedList<DeviceModel>> DeviceGetAsync(DevicesFilter filter);
    Task<UpdateResult> DeviceUpdateAsync(DeviceModelUpdate device);
    Task<CreateResult> DeviceHostAddAsync(int deviceId, int hostId);
    Task<DeleteResult> DeviceHostRemoveAsync(int deviceId, int hostId);
    Task<CreateResult> CreateHostDeviceAsync(int hostId, DeviceHostModel hostDevice);
    Task<DeleteResult> DeleteHostDeviceAsync(int hostId, int hostDeviceId);
    Task<DeleteResult> DeviceDeleteAsync(int deviceId);
    Task DeviceEnableAsync(int deviceId);
    Task DeviceDisableAsync(int deviceId);

    Task<PagedList<HostGroupModel>> GetHostGroupsAsync(HostGroupsFilter filter);
    Task<HostGroupModel> GetHostGroupByIdAsync(int id);
    Task<CreateResult> CreateHostGroupAsync(HostGroupModelCreate item);
    Task<UpdateResult> UpdateHostGroupAsync(HostGroupModelUpdate item);
    Task<DeleteResult> DeleteHostGroupAsync(int id);

    Task<PagedList<HostIconModel>> GetHostIconsAsync(HostIconsFilter filter);
    Task<HostIconModel> GetHostIconByIdAsync(int id);
    Task<CreateResult> CreateHostIconAsync(HostIconModelCreate item);
    Task<UpdateResult> UpdateHostIconAsync(HostIconModelUpdate item);
}

public partial class Service : IHostService
{
    /// <summary>
    /// Loads the stored device to confirm it exists, then replaces it with an entity built from the
    /// update model and saves every mapped column.
    /// </summary>
    public async Task<UpdateResult> DeviceUpdateAsync(DeviceModelUpdate device)
    {
        using var cx = GetDbNonProxyContext();

        var dbItem = await cx.Devices.FirstOrDefaultAsync(a => a.Id == device.Id);

        if (dbItem == null)
            throw new EntityNotFoundException(device.Id, typeof(DeviceModel));

        // Detached so the rebuilt entity with the same key can be attached below without clashing
        // with this tracked instance.
        cx.Entry(dbItem).State = EntityState.Detached;

        // The stored row's subtype picks the DeviceType passed to the mapper; a DeviceHdmi row
        // maps to Hdmi.
        var type = DeviceType.Hdmi;

        if (dbItem is DeviceHdmi)
            type = DeviceType.Hdmi;
    
        var entity = DeviceDTOToEntity(device, type);

        // Excluding the device's own Id lets an update that keeps the same name pass, while a name
        // held by any other device is rejected.
        var existsByNameAndType = await cx.Devices.AnyAsync(e => e.Id != entity.Id && e.Name == device.Name);
        if (existsByNameAndType) {
            throw new NonUniqueEntityValueException(nameof(device.Name), device.Name, typeof(DeviceModelCreate));
        }

        // UniqueId is compared only among HDMI device rows, and device.HdmiDevice is dereferenced
        // here, so the update model must carry HDMI data.
        var existsByUniqueIdAndType = await cx.DevicesHdmi.AnyAsync(e => e.Id != entity.Id && e.UniqueId == device.HdmiDevice.UniqueId);
        if (existsByUniqueIdAndType) {
            throw new NonUniqueEntityValueException(nameof(device.HdmiDevice.UniqueId), device.HdmiDevice.UniqueId, typeof(DeviceModelCreate));
        }

        // Attaching and marking the entity Modified makes SaveChanges write all of its properties
        // in one UPDATE, keyed by Id.
        cx.Devices.Attach(entity);
        cx.Entry(entity).State = EntityState.Modified;


        await cx.SaveChangesAsync();

        return new UpdateResult();
    }

    /// <summary>
    /// Links an existing device to an existing host by their ids and returns the new link row's
    /// key.
    /// </summary>
    public async Task<CreateResult> DeviceHostAddAsync(int deviceId, int hostId)
    {
        using var cx = GetDbNonProxyContext();

        // The loaded device and host are not used afterwards.
        var device = await cx.DemandFindAsync<Device>(deviceId);
        var host = await cx.DemandFindAsync<Host>(hostId);

        var dbItem = await cx.DevicesHosts
          .FirstOrDefaultAsync(deviceHost => deviceHost.DeviceId == deviceId && deviceHost.HostId == hostId);

        // A pair that is already linked is rejected rather than stored twice.
        if (dbItem != null)
            throw new DeviceAssignedToHostException();

        dbItem = new DeviceHost
        {
            DeviceId = deviceId,
            HostId = hostId
        };
        
        // Attaching and then setting Added makes EF insert the row; dbItem.Id holds the generated
        // key once SaveChanges completes.
        cx.DevicesHosts.Attach(dbItem);
        cx.Entry(dbItem).State = EntityState.Added;
        await cx.SaveChangesAsync();

        return new CreateResult { Id = dbItem.Id };
    }

    /// <summary>
    /// Removes the link between the given device and host, found by the pair rather than by the
    /// link's own key.
    /// </summary>
    public async Task<DeleteResult> DeviceHostRemoveAsync(int deviceId, int hostId)
    {
        using var cx = GetDbNonProxyContext();

        var device = await cx.DemandFindAsync<Device>(deviceId);
        var host = await cx.DemandFindAsync<Host>(hostId);

        var dbItem = await cx.DevicesHosts
          .FirstOrDefaultAsync(deviceHost => deviceHost.DeviceId == deviceId && deviceHost.HostId == hostId);

        // A missing link is reported with an EntityNotFoundException that names no id or type.
        if (dbItem == null)
            throw new EntityNotFoundException();

        cx.Entry(dbItem).State = EntityState.Deleted;
        await cx.SaveChangesAsync();
        return new DeleteResult();
    }

    /// <summary>
    /// Links a device to a host, but looks the device up among HDMI device rows by the related
    /// Device.Id, so a device without an HDMI row gives EntityNotFoundException for
    /// DeviceHdmiModel.
    /// </summary>
    public async Task<CreateResult> CreateHostDeviceAsync(int hostId, DeviceHostModel hostDevice)
    {
        using var provider = GetDbNonProxyContext();

        var dbHost = await provider.DemandFindAsync<Host>(hostId);

        var dbDevice = await provider.DevicesHdmi.Include(ud => ud.Device).FirstOrDefaultAsync(ud => ud.Device.Id == hostDevice.DeviceId);

        if (dbDevice == null)
        {
            throw new EntityNotFoundException(hostDevice.DeviceId, typeof(DeviceHdmiModel));
        }

        // The tracked device entity is set through the navigation property, so EF fills in the
        // foreign key when it saves.
        var deviceHost = new DeviceHost { Device = dbDevice, HostId = dbHost.Id };
        provider.DevicesHosts.Add(deviceHost);

        await provider.SaveChangesAsync();

        return new CreateResult { Id = deviceHost.Id };
    }

    /// <summary>
    /// Deletes a link by its own key, scoped to the host that owns it.
    /// </summary>
    public async Task<DeleteResult> DeleteHostDeviceAsync(int hostId, int hostDeviceId)
    {
        using var cx = GetDbNonProxyContext();

        // The host is checked first, so a missing host and a missing link raise not-found errors
        // for different model types.
        var usageExists = await cx.Hosts.AnyAsync(u => u.Id == hostId);
        if (!usageExists)
        {
            throw new EntityNotFoundException(hostId, typeof(HostModel));
        }

        // Matching on HostId as well means a link key that belongs to another host is treated as
        // not found.
        var dbItem = await cx.DevicesHosts.FirstOrDefaultAsync(ud => ud.Id == hostDeviceId && ud.HostId == hostId);

        if (dbItem == null)
        {
            throw new EntityNotFoundException(hostDeviceId, typeof(DeviceHostModel));
        }

        cx.Entry(dbItem).State = EntityState.Deleted;
        await cx.SaveChangesAsync();
        return new DeleteResult();
    }

    /// <summary>
    /// Deletes one device by id, or throws EntityNotFoundException when no row matches.
    /// </summary>
    public async Task<DeleteResult> DeviceDeleteAsync(int deviceId)
    {
        using var cx = GetDbNonProxyContext();

        var dbItem = await cx.Devices.FirstOrDefaultAsync(ud => ud.Id == deviceId);

        if (dbItem is null)
            throw new EntityNotFoundException(deviceId, typeof(DeviceModel));

        cx.Entry(dbItem).State = EntityState.Deleted;
        await cx.SaveChangesAsync();

        return new DeleteResult();
    }

    /// <summary>
    /// Sets IsEnabled to true on one device after checking that the device exists.
    /// </summary>
    public async Task DeviceEnableAsync(int deviceId)
    {
        using var cx = GetDbNonProxyContext();
        var entity = await cx.DemandFindAsync<Device>(deviceId);

        // A stub entity holding only Id and the new flag is attached, and only IsEnabled is marked
        // modified, so the UPDATE writes just that column.
        var dbItem = new Device { Id = deviceId, IsEnabled = true };
        cx.Devices.Attach(dbItem);
        cx.Entry(dbItem).Property(entity => entity.IsEnabled).IsModified = true;
        await cx.SaveChangesAsync();
    }

    /// <summary>
    /// Mirrors DeviceEnableAsync, writing IsEnabled = false through the same stub-entity
    /// single-column update.
    /// </summary>
    public async Task DeviceDisableAsync(int deviceId)
    {
        using var cx = GetDbNonProxyContext();
        var entity = await cx.DemandFindAsync<Device>(deviceId);

        var dbItem = new Device { Id = deviceId, IsEnabled = false };
        cx.Devices.Attach(dbItem);
        cx.Entry(dbItem).Property(entity => entity.IsEnabled).IsModified = true;
        await cx.SaveChangesAsync();
    }

    /// <summary>
    /// Entity AppGroupId is exposed as ApplicationGroupId in the model; the other fields are copied
    /// under the same names.
    /// </summary>
    private static HostGroupModel HostGroupEntityToDTO(HostGroup hostGroup) =>
    new HostGroupModel
    {
        Id = hostGroup.Id,
        Name = hostGroup.Name,
        ApplicationGroupId = hostGroup.AppGroupId,
        SecurityProfileId = hostGroup.SecurityProfileId,
        SkinName = hostGroup.SkinName,
        DefaultGuestGroupId = hostGroup.DefaultGuestGroupId
    };

    /// <summary>
    /// Id is copied only when the model implements IModelIntIdentifier; other models leave Id at 0
    /// on the new entity.
    /// </summary>
    private static HostGroup HostGroupDTOToEntity(IHostGroupModel hostGroup)
    {
        var hostGroupModel = new HostGroup();

        if (hostGroup is IModelIntIdentifier identity)
            hostGroupModel.Id = identity.Id;

        hostGroupModel.Name = hostGroup.Name;
        hostGroupModel.AppGroupId = hostGroup.ApplicationGroupId;
        hostGroupModel.SecurityProfileId = hostGroup.SecurityProfileId;
        hostGroupModel.SkinName = hostGroup.SkinName;
        hostGroupModel.DefaultGuestGroupId = hostGroup.DefaultGuestGroupId;
        return hostGroupModel;
    }

    /// <summary>
    /// Returns one page of host groups, optionally narrowed to names containing GroupName.
    /// </summary>
    public async Task<PagedList<HostGroupModel>> GetHostGroupsAsync(HostGroupsFilter filter)
    {
        using var cx = GetDbNonProxyContext();

        var query = cx.HostGroups.AsQueryable();
                
        // A null or empty GroupName applies no name filter, so every host group is paged.
        if (!string.IsNullOrEmpty(filter.GroupName))
        {
            query = query.Where(a => a.Name.Contains(filter.GroupName));
        }

        // The filter also drives paging; the page's cursors are copied onto the result so callers
        // can request the previous or next page.
        var paginationResult = await query.PaginateAsync(filter);
        var hostGroups = new List<HostGroupModel>();
        foreach (var item in paginationResult.Data)
        {
            hostGroups.Add(HostGroupEntityToDTO(item));
        }

        var pagedList = new PagedList<HostGroupModel>(hostGroups)
        {
            PrevCursor = paginationResult.PrevCursor,
            NextCursor = paginationResult.NextCursor
        };

        return pagedList;
    }

    public async Task<HostGroupModel> GetHostGroupByIdAsync(int id)
    {
        using var cx = GetDbNonProxyContext();
        var query = cx.HostGroups.Where(a => a.Id == id);

        var dbItem = await query.FirstOrDefaultAsync();
        if (dbItem is null)
        {
            throw new EntityNotFoundException(id, typeof(HostGroupModel));
        }

        return HostGroupEntityToDTO(dbItem);
    }

    /// <summary>
    /// Validates the new host group against existing rows before inserting it and returns its
    /// generated key.
    /// </summary>
    public async Task<CreateResult> CreateHostGroupAsync(HostGroupModelCreate item)
    {
        var entity = HostGroupDTOToEntity(item);
        using var cx = GetDbNonProxyContext();
        // Names must match no existing host group exactly.
        var existsByName = await cx.HostGroups.AnyAsync(a => a.Name == item.Name);
        if (existsByName)
        {
            throw new NonUniqueEntityValueException(nameof(item.Name), item.Name, typeof(HostGroupModelCreate));
        }
        // An application group is optional; when given, it must exist.
        if(item.ApplicationGroupId.HasValue)
        {
            var existsParentAppGroup = await cx.AppGroups.AnyAsync(a => a.Id == item.ApplicationGroupId.Value);
            if (!existsParentAppGroup)
            {
                throw new EntityNotFoundException(item.ApplicationGroupId.Value, typeof(ApplicationGroupModel));
            }
        }
        
        // A default guest group is optional; when given, the user group must exist and have
        // IsGuestGroup set. For example, pointing at group 5 whose Options lack that flag throws
        // GUEST_GROUP_OPTION_NOT_SET and saves nothing.
        if (item.DefaultGuestGroupId.HasValue)
        {
            var defaultGuestGroup = await cx.UserGroups.FirstOrDefaultAsync(a => a.Id == item.DefaultGuestGroupId);
            {
                if(defaultGuestGroup is null)
                {
                    throw new EntityNotFoundException(item.DefaultGuestGroupId.Value, typeof(UserGroupModel));
                }
                if(!defaultGuestGroup.Options.HasFlag(UserGroupOptionType.IsGuestGroup))
                {
                    throw new UserGroupException(UserGroupExceptionErrorCode.GUEST_GROUP_OPTION_NOT_SET);
                }
            }
        }
        cx.HostGroups.Add(entity);
        await cx.SaveChangesAsync();
        return new CreateResult { Id = entity.Id };
    }

    /// <summary>
    /// Applies the same checks as CreateHostGroupAsync, except that the name check excludes the
    /// group's own Id so it may keep its name.
    /// </summary>
    public async Task<UpdateResult> UpdateHostGroupAsync(HostGroupModelUpdate item)
    {
        var entity = HostGroupDTOToEntity(item);
        using var cx = GetDbNonProxyContext();
        var existsByName = await cx.HostGroups.AnyAsync(a => a.Name == item.Name && a.Id != item.Id);
        if (existsByName)
        {
            throw new NonUniqueEntityValueException(nameof(item.Name), item.Name, typeof(HostGroupModelUpdate));
        }
        if(item.ApplicationGroupId.HasValue)
        {
            var existsParentAppGroup = await cx.AppGroups.AnyAsync(a => a.Id == item.ApplicationGroupId.Value);
            
            if (!existsParentAppGroup)
            {
                throw new EntityNotFoundException(item.ApplicationGroupId.Value, typeof(ApplicationGroupModel));
            }
        }
        if (item.DefaultGuestGroupId.HasValue)
        {
            var defaultGuestGroup = await cx.UserGroups.FirstOrDefaultAsync(a => a.Id == item.DefaultGuestGroupId);
            {
                if(defaultGuestGroup is null)
                {
                    throw new EntityNotFoundException(item.DefaultGuestGroupId.Value, typeof(UserGroupModel));
                }
                if(!defaultGuestGroup.Options.HasFlag(UserGroupOptionType.IsGuestGroup))
                {
                    throw new UserGroupException(UserGroupExceptionErrorCode.GUEST_GROUP_OPTION_NOT_SET);
                }
            }
        }

        // Marking the unattached entity Modified attaches it and writes all of its columns, so a
        // null optional id in the model clears the stored value. If no row has this Id, EF reports
        // zero affected rows and throws a concurrency exception.
        cx.Entry(entity).State = EntityState.Modified;
        await cx.SaveChangesAsync();
        return new UpdateResult();
    }

    /// <summary>
    /// Checks that the group exists, then deletes it through a stub holding only the key, so the
    /// row is never loaded.
    /// </summary>
    public async Task<DeleteResult> DeleteHostGroupAsync(int id)
    {
        using var cx = GetDbNonProxyContext();
        var existing = await cx.HostGroups.AnyAsync(a => a.Id == id);
        if (!existing)
        {
            throw new EntityNotFoundException(id, typeof(HostGroupModel));
        }

        cx.Entry(new HostGroup { Id = id }).State = EntityState.Deleted;
        await cx.SaveChangesAsync();

        return new DeleteResult();
    }

    /// <summary>
    /// Only Id and Image are carried between the icon entity and its model.
    /// </summary>
    private static HostIconModel HostIconEntityToDTO(Icon hostIcon) =>
      new HostIconModel
      {
          Id = hostIcon.Id,
          Image = hostIcon.Image,
      };

    /// <summary>
    /// As in HostGroupDTOToEntity, Id is set only for models that implement IModelIntIdentifier.
    /// </summary>
    private static Icon HostIconDTOToEntity(IHostIconModel hostIcon)
    {
        var hostIconModel = new Icon();

        if (hostIcon is IModelIntIdentifier identity)
            hostIconModel.Id = identity.Id;

        hostIconModel.Image = hostIcon.Image;        
        return hostIconModel;
    }

    /// <summary>
    /// Returns one page of icons; the filter is used only for paging, with no other narrowing.
    /// </summary>
    public async Task<PagedList<HostIconModel>> GetHostIconsAsync(HostIconsFilter filter)
    {
        using var cx = GetDbNonProxyContext();

        var query = cx.Icons.AsQueryable();

        var paginationResult = await query.PaginateAsync(filter);
        var usageGroups = new List<HostIconModel>();
        foreach (var item in paginationResult.Data)
        {
            usageGroups.Add(HostIconEntityToDTO(item));
        }

        var pagedList = new PagedList<HostIconModel>(usageGroups)
        {
            PrevCursor = paginationResult.PrevCursor,
            NextCursor = paginationResult.NextCursor
        };

        return pagedList;
    }

    public async Task<HostIconModel> GetHostIconByIdAsync(int id)
    {
        using var cx = GetDbNonProxyContext();
        var query = cx.Icons.Where(a => a.Id == id);

        var dbItem = await query.FirstOrDefaultAsync();
        if (dbItem is null)
        {
            throw new EntityNotFoundException(id, typeof(HostIconModel));
        }

        return HostIconEntityToDTO(dbItem);
    }

    /// <summary>
    /// Inserts the icon without any uniqueness or content check and returns the generated key.
    /// </summary>
    public async Task<CreateResult> CreateHostIconAsync(HostIconModelCreate item)
    {
        var entity = HostIconDTOToEntity(item);
        using var cx = GetDbNonProxyContext();

        cx.Icons.Add(entity);
        await cx.SaveChangesAsync();
        return new CreateResult { Id = entity.Id };
    }

    /// <summary>
    /// Overwrites the stored icon with the same key in a single UPDATE; no existence check runs
    /// first, so a missing Id fails inside SaveChanges.
    /// </summary>
    public async Task<UpdateResult> UpdateHostIconAsync(HostIconModelUpdate item)
    {
        var entity = HostIconDTOToEntity(item);
        using var cx = GetDbNonProxyContext();

        cx.Entry(entity).State = EntityState.Modified;
        await cx.SaveChangesAsync();
        return new UpdateResult();
    }
}
