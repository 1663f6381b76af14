/*
 * Persists hosts, host layout groups and their images, application categories and enterprises,
 * with each method opening and disposing its own non-proxy database context. Entities passed in
 * arrive detached, so their graph states are set explicitly before SaveChanges. Alongside the
 * database, PropertiesStore caches a per-host dictionary of property values, and every read and
 * write of it is guarded by HOST_OP_LOCK. Host writes commit to the database first, then refresh
 * that cache through HostSetProperties, then raise host events, so listeners observe committed
 * data. Property setters compare against the cached value and raise a change event only when the
 * value differs and notification is requested.
 */
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using SharedLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;

namespace ServerService
{
    public partial class Service
    {
        /// <summary>
        /// Device links with Id 0 are inserted and the rest updated; stored links of this host
        /// whose id is not in the incoming set are deleted. For example, stored links 3, 5, 7 and
        /// incoming links 5 plus a new one give: 3 and 7 removed, 5 modified, the new one added.
        /// </summary>
        public void HostUpdate(Host entity, bool updateDevices = false)
        {
            ThrowIfEntityNull(entity);
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                if (updateDevices)
                {
                    // upSet is a deferred query over the in-memory collection, evaluated when
                    // RemoveRange enumerates delSet below.
                    IEnumerable<int> upSet = entity.Devices
                        .Where(up => up.Id != 0)
                        .Select(up => up.Id);
                    foreach (DeviceHost item in entity.Devices.Where(x => x.Id == 0))
                    {
                        cx.Entry(item).State = EntityState.Added;
                    }
                    foreach (DeviceHost item in entity.Devices.Where(x => x.Id != 0))
                    {
                        cx.Entry(item).State = EntityState.Modified;
                    }
                    var delSet = cx.DevicesHosts
                        .Where(gp => gp.HostId == entity.Id)
                        .Where(gp => !upSet.Contains(gp.Id));
                    cx.DevicesHosts.RemoveRange(delSet);
                }
                // Reads the stored IsDeleted before the entity is attached as Modified, to detect
                // a visibility change; it yields false when no row with this id exists.
                bool wasDeleted = cx.Hosts
                    .Where(host => host.Id == entity.Id)
                    .Select(host => host.IsDeleted)
                    .SingleOrDefault();
                cx.Entry(entity).State = EntityState.Modified;
                // License keys are released only on the transition from visible to deleted;
                // restoring a host does not reassign them.
                if (!wasDeleted && entity.IsDeleted)
                {
                    foreach (var item in cx.LicenseKeys
                        .Where(a => a.AssignedHostId == entity.Id)
                        .ToList())
                    {
                        item.AssignedHostId = null;
                    }
                }
                cx.SaveChanges();
                // The cache is refreshed only after the save succeeds, and the full property map
                // it returns travels with the modified event.
                var props = HostSetProperties(entity);
                RaiseHostEvent(new HostIdEventArgs(entity.Id, SharedLib.HostEventType.HostDataModified, new object[] { entity, props }));
                // HostHidden or HostShown is raised only when IsDeleted actually flipped, in
                // addition to the data-modified event above.
                if (wasDeleted != entity.IsDeleted)
                {
                    RaiseHostEvent(new HostIdEventArgs(entity.Id, entity.IsDeleted ? SharedLib.HostEventType.HostHidden : SharedLib.HostEventType.HostShown));
                }
            }
        }

        /// <summary>
        /// Deletes the row outright, unlike HostDeleteAsync which only flags it; the removal event
        /// is raised after the context is disposed, and cached properties for the host are not
        /// touched here.
        /// </summary>
        public void HostRemove(int entityId)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                Host entity = cx.DemandFind<Host>(entityId);
                cx.Hosts.Remove(entity);
                cx.SaveChanges();
            }
            RaiseHostEvent(new HostIdEventArgs(entityId, SharedLib.HostEventType.HostRemoved));
        }

        /// <summary>
        /// Soft delete: only the IsDeleted column is marked modified, so no other column is
        /// written. On a host already flagged deleted the save still runs but no event is raised.
        /// </summary>
        public async Task HostDeleteAsync(int hostId)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                Host host = await cx.DemandFindEntityAsync<Host>(hostId);
                bool wasDeleted = host.IsDeleted;
                host.IsDeleted = true;
                cx.Entry(host).Property(e => e.IsDeleted).IsModified = true;
                await cx.SaveChangesAsync();
                if (wasDeleted != host.IsDeleted)
                {
                    RaiseHostEvent(new HostIdEventArgs(host.Id, host.IsDeleted ?
                        SharedLib.HostEventType.HostHidden :
                        SharedLib.HostEventType.HostShown));
                }
            }
        }

        /// <summary>
        /// Builds the property map for each host returned by HostGet. The nested HostGetProperties
        /// call re-enters HOST_OP_LOCK on the same thread, which Monitor-based lock allows.
        /// </summary>
        public Dictionary<int, Dictionary<HostPropertyType, object>> HostGetProperties()
        {
            lock (HOST_OP_LOCK)
            {
                return HostGet()
                    .ToDictionary(x => x.Id, y => HostGetProperties(y.Id));
            }
        }

        /// <summary>
        /// Every requested type gets a key; types not cached for the host, or an unknown host, map
        /// to null rather than being omitted.
        /// </summary>
        public Dictionary<HostPropertyType, object> HostGetProperties(int hostId, HashSet<HostPropertyType> types)
        {
            if (types is null)
                throw new ArgumentNullException(nameof(types));
            lock (HOST_OP_LOCK)
            {
                return types.ToDictionary(x => x, y => HostGetProperty(hostId, y));
            }
        }

        public Dictionary<HostPropertyType, object> HostGetProperties(int hostId)
        {
            // Requests every value of HostPropertyType, so the result always has one entry per
            // enum member.
            return HostGetProperties(
                hostId,
                new HashSet<HostPropertyType>(Enum.GetValues(typeof(HostPropertyType)).Cast<HostPropertyType>())
                );
        }

        public T HostGetProperty<T>(int hostId, HostPropertyType type)
        {
            // Plain cast of the cached object: a missing value with a value-type T throws, and a
            // stored value of another type throws InvalidCastException.
            return (T)HostGetProperty(hostId, type);
        }

        /// <summary>
        /// Returns true only when both the host and the type are cached; a stored null returns true
        /// with null for a reference T, and a type mismatch throws instead of returning false.
        /// </summary>
        public bool HostTryGetProperty<T>(int hostId, HostPropertyType type, out T value)
        {
            lock (HOST_OP_LOCK)
            {
                value = default;
                if (PropertiesStore.TryGetValue(hostId, out Dictionary<HostPropertyType, object> props)
                    && props.TryGetValue(type, out object val))
                {
                    value = (T)val;
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns null both when nothing is cached and when null was stored; callers cannot tell
        /// these apart.
        /// </summary>
        public object HostGetProperty(int hostId, HostPropertyType type)
        {
            lock (HOST_OP_LOCK)
            {
                object result = null;
                if (PropertiesStore.TryGetValue(hostId, out Dictionary<HostPropertyType, object> props))
                {
                    props.TryGetValue(type, out result);
                }
                return result;
            }
        }

        /// <summary>
        /// Compares with the stored value's own Equals, so boxed types must match exactly: a cached
        /// int 5 does not equal a long 5. Null entries are skipped, so passing null yields an empty
        /// set.
        /// </summary>
        public ISet<int> HostGetWherePropertyEquals(HostPropertyType type, object value)
        {
            lock (HOST_OP_LOCK)
            {
                return new HashSet<int>(PropertiesStore
                    .Where(x => x.Value.ContainsKey(type) && x.Value[type] != null && x.Value[type].Equals(value))
                    .Select(x => x.Key));
            }
        }

        public void HostSetProperties()
        {
            // The host list is materialized first, and each host is then refreshed under its own
            // lock acquisition.
            HostGet().ToList().ForEach(x => HostSetProperties(x));
        }

        /// <summary>
        /// Writes with notification off, so no per-property events fire; callers such as HostUpdate
        /// raise their own event. Computer and endpoint subtypes add their extra properties.
        /// Entries already cached for a host are overwritten, never removed.
        /// </summary>
        public Dictionary<HostPropertyType, object> HostSetProperties(Host host)
        {
            if (host is null)
                throw new ArgumentNullException(nameof(host));

            lock (HOST_OP_LOCK)
            {
                HostSetProperty(host.Id, HostPropertyType.Id, host.Id, false);
                HostSetProperty(host.Id, HostPropertyType.Number, host.Number, false);
                // Derived from flags: a State containing Online gives IsActive true, and one
                // containing PhoneActive gives IsMobilePhone true.
                HostSetProperty(host.Id, HostPropertyType.IsActive, host.State.HasFlag(HostState.Online), false);
                HostSetProperty(host.Id, HostPropertyType.IsMobilePhone, host.State.HasFlag(HostState.PhoneActive), false);
                HostSetProperty(host.Id, HostPropertyType.HostGroupId, host.HostGroupId, false);
                HostSetProperty(host.Id, HostPropertyType.Name, host.Name, false);
                HostSetProperty(host.Id, HostPropertyType.IconId, host.IconId, false);
                HostSetProperty(host.Id, HostPropertyType.State, host.State, false);
                if (host is HostComputer computer)
                {
                    HostSetProperty(host.Id, HostPropertyType.Hostname, computer.Hostname, false);
                    HostSetProperty(host.Id, HostPropertyType.MACAddress, computer.MACAddress, false);
                }
                if (host is HostEndpoint endpoint)
                {
                    HostSetProperty(host.Id, HostPropertyType.MaximumUsers, endpoint.MaximumUsers, false);
                }
                return HostGetProperties(host.Id);
            }
        }

        /// <summary>
        /// Public single-value setter that always notifies listeners when the value changes.
        /// </summary>
        public bool HostSetProperty(int hostId, HostPropertyType type, object value)
        {
            return HostSetProperty(hostId, type, value, true);
        }

        /// <summary>
        /// Applies all values without per-property events, then raises one event carrying the whole
        /// dictionary, even if no value changed. The event is raised after the lock is released.
        /// </summary>
        public void HostSetProperty(int hostId, Dictionary<HostPropertyType, object> properties)
        {
            if (properties is null)
                throw new ArgumentNullException(nameof(properties));

            lock (HOST_OP_LOCK)
            {
                properties.ToList().ForEach(x => HostSetProperty(hostId, x.Key, x.Value, false));
            }
            RaiseHostPropertiesChangeEvent(new HostPropertiesChangedEventArgs(hostId, properties));
        }

        /// <summary>
        /// Creates the host dictionary and a null entry for the type on first use, then compares.
        /// Setting null on a never-set type therefore reports no change and raises nothing.
        /// </summary>
        public bool HostSetProperty(int hostId, HostPropertyType type, object value, bool notifyChange)
        {
            bool changed = true;
            lock (HOST_OP_LOCK)
            {
                Dictionary<HostPropertyType, object> props;
                if (!PropertiesStore.TryGetValue(hostId, out props))
                {
                    props = new Dictionary<HostPropertyType, object>();
                    PropertiesStore.Add(hostId, props);
                }
                if (!props.ContainsKey(type))
                {
                    props.Add(type, null);
                }
                // Always succeeds, because the entry was ensured just above.
                if (props.TryGetValue(type, out object toCompare))
                {
                    changed = !object.Equals(value, toCompare);
                }
                if (changed)
                {
                    props[type] = value;
                }
            }
            // The event is raised outside the lock, so handlers do not run while holding
            // HOST_OP_LOCK.
            if (changed && notifyChange)
            {
                RaiseHostPropertiesChangeEvent(new HostPropertiesChangedEventArgs(hostId, type, value));
            }
            return changed;
        }

        #region Host layout groups

        public IEnumerable<HostLayoutGroup> HostLayoutGroupGet()
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                // ToList runs inside the using block so the groups and their layouts are loaded
                // before the context is disposed.
                return cx.HostLayoutGroups
                    .AsNoTracking()
                    .Include(x => x.Layouts)
                    .ToList();
            }
        }

        public void HostLayoutGroupAdd(HostLayoutGroup entity)
        {
            ThrowIfEntityNull(entity);
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                cx.HostLayoutGroups.Add(entity);
                cx.SaveChanges();
            }
        }

        public void HostLayoutGroupUpdate(HostLayoutGroup entity)
        {
            ThrowIfEntityNull(entity);
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                // New layouts (Id 0) are inserted and existing ones updated; layouts no longer in
                // the collection are left in the store.
                entity.Layouts
                    .Where(x => x.Id == 0)
                    .ToList()
                    .ForEach(x => cx.HostLayoutGroupsLayouts.Add(x));
                entity.Layouts
                    .Where(x => x.Id != 0)
                    .ToList()
                    .ForEach(x => cx.Entry(x).State = EntityState.Modified);
                cx.Entry(entity).State = EntityState.Modified;
                cx.SaveChanges();
            }
        }

        public void HostLayoutGroupRemove(int entityId)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                HostLayoutGroup entity = cx.DemandFind<HostLayoutGroup>(entityId);
                cx.HostLayoutGroups.Remove(entity);
                cx.SaveChanges();
            }
        }

        #endregion

        #region HostLayoutGroupImage operations

        /// <summary>
        /// Upsert keyed by the caller's id: a missing row is created with that id, while an
        /// existing one is marked Modified so the new image bytes are written.
        /// </summary>
        public void HostLayoutGroupImageSet(int entityId, byte[] imageData)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                HostLayoutGroupImage entity = cx.HostLayoutGroupImages.Find(entityId);
                EntityState state = EntityState.Added;
                if (entity == null)
                {
                    entity = new HostLayoutGroupImage();
                    cx.HostLayoutGroupImages.Add(entity);
                    entity.Id = entityId;
                }
                else
                    state = EntityState.Modified;
                cx.Entry(entity).State = state;
                entity.Image = imageData;
                cx.SaveChanges();
            }
        }

        public byte[] HostLayoutGroupImageGet(int entityId)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                HostLayoutGroupImage entity = cx.HostLayoutGroupImages.Find(entityId);
                // Returns null when no image row exists for the id.
                return (entity != null) ? entity.Image : null;
            }
        }

        #endregion

        public IEnumerable<AppCategory> AppCategoryGet()
        {
            using (var cx = GetDbNonProxyContext())
            {
                return cx.Categories
                    .AsNoTracking()
                    .OrderBy(x => x.Name)
                    .ToList();
            }
        }

        public void AppCategoryAdd(AppCategory entity)
        {
            ThrowIfEntityNull(entity);
            using (var cx = GetDbNonProxyContext())
            {
                cx.Categories.Add(entity);
                cx.SaveChanges();
            }
        }

        public void AppCategoryUpdate(AppCategory entity)
        {
            ThrowIfEntityNull(entity);
            using (var cx = GetDbNonProxyContext())
            {
                // Attaching then marking Modified writes every mapped column from the passed
                // entity, not only the changed ones.
                AppCategory ex = cx.Categories.Attach(entity).Entity;
                cx.Entry(ex).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                cx.SaveChanges();
            }
        }

        /// <summary>
        /// When a target id is given it must resolve to a category before the move; null makes the
        /// category top-level. Only ParentId is marked modified.
        /// </summary>
        public void AppCategoryMove(int appCategoryId, int? newCategoryId)
        {
            using (var cx = GetDbNonProxyContext())
            {
                AppCategory entity = cx.DemandFind<AppCategory>(appCategoryId);
                if (newCategoryId.HasValue)
                    cx.DemandFind<AppCategory>(newCategoryId.Value);
                entity.ParentId = newCategoryId;
                cx.Entry(entity).Property(x => x.ParentId).IsModified = true;
                cx.SaveChanges();
            }
        }

        public void AppCategoryRemove(int entityId)
        {
            using (var cx = GetDbNonProxyContext())
            {
                AppCategory entity = cx.DemandFind<AppCategory>(entityId);
                cx.Categories.Remove(entity);
                cx.SaveChanges();
            }
        }

        public IEnumerable<AppEnterprise> AppEnterpriseGet()
        {
            using (var cx = GetDbNonProxyContext())
            {
                return cx.Enterprises
                    .AsNoTracking()
                    .ToList();
            }
        }

        /// <summary>
        /// Acts as an upsert: Id 0 is inserted, any other id overwrites the existing row.
        /// </summary>
        public void AppEnterpriseAdd(AppEnterprise entity)
        {
            ThrowIfEntityNull(entity);
            using (var cx = GetDbNonProxyContext())
            {
                cx.Enterprises.Attach(entity);
                Microsoft.EntityFrameworkCore.EntityState state = entity.Id == 0 ?
                    Microsoft.EntityFrameworkCore.EntityState.Added :
                    Microsoft.EntityFrameworkCore.EntityState.Modified;
                cx.Entry(entity).State = state;
                cx.SaveChanges();
            }
        }

        public void AppEnterpriseUpdate(AppEnterprise entity)
        {
            ThrowIfEntityNull(entity);
            using (var cx = GetDbNonProxyContext())
            {
                cx.Entry(entity).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                cx.SaveChanges();
            }
        }

        /// <summary>
        /// Applications that reference the enterprise as developer or publisher have that reference
        /// cleared, and this is saved in the same SaveChanges as the removal.
        /// </summary>
        public void AppEnterpriseRemove(int entityId)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var entity = cx.DemandFind<AppEnterprise>(entityId);
                cx.Applications
                    .Where(x => x.DeveloperId == entityId)
                    .ToList()
                    .ForEach(x => x.DeveloperId = null);
                cx.Applications
                    .Where(x => x.PublisherId == entityId)
                    .ToList()
                    .ForEach(x => x.PublisherId = null);
                cx.Enterprises.Remove(entity);
                cx.SaveChanges();
            }
        }
    }
}
