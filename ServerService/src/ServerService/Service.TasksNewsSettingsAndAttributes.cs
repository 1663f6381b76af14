/*
 * Exposes data access for tasks, client tasks, news, feeds, settings, icons, attributes and
 * per-user attribute values. Every method opens its own context from GetDbNonProxyContext and
 * disposes it before returning, so no tracked state is shared between calls. Reads use
 * AsNoTracking and materialize lists while the context is still open. Updates attach a detached
 * entity as Modified, which overwrites every scalar column of that row with the caller's values.
 * Filtered getters compile the filter to a delegate, so filtering runs in memory over rows
 * streamed from the table.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Microsoft.Extensions.Hosting;
using System.Text.Json.Nodes;
using System.Linq;
using System.Linq.Expressions;
using Gizmo.Server.Services.Repositories;
using Attribute = Gizmo.DAL.Entities.Attribute;
using Microsoft.EntityFrameworkCore;
using Gizmo.Server.Services;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Returns the task with the given key, or null when Find locates nothing. The entity comes
        /// back detached once the context is disposed.
        /// </summary>
        public TaskBase TaskGet(int entityId)
        {
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                TaskBase ent = db.Tasks.Find(entityId);
                if (ent != null)
                {
                    // Both collections are loaded explicitly inside the open context so they are
                    // populated on the returned entity. They cannot be filled after the context is
                    // disposed.
                    db.Entry(ent).Collection(x => x.UsedByAppExe).Load();
                    db.Entry(ent).Collection(x => x.UsedByTask).Load();
                }
                return ent;
            }
        }

        public void TaskAdd(TaskBase entity)
        {
            ThrowIfEntityNull(entity);
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                db.Tasks.Add(entity);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Overwrites an existing task row with every scalar value of the passed entity, so
        /// properties the caller left unset are written as they stand.
        /// </summary>
        public void TaskUpdate(TaskBase entity)
        {
            ThrowIfEntityNull(entity);
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                // Setting the entry state begins tracking only this root entity as Modified.
                // Related entities in its graph are not attached and are not saved.
                db.Entry(entity).State = EntityState.Modified;
                db.SaveChanges();
            }
        }

        public void TaskRemove(int entityId)
        {
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                // The row is looked up through DemandFind before removal, because Remove needs an
                // entity instance and not a bare key.
                TaskBase ent = db.DemandFind<TaskBase>(entityId);
                db.Tasks.Remove(ent);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// get all client tasks
        /// </summary>
        public IEnumerable<ClientTask> ClientTaskGet()
        {
            // Returns every client task with its TaskBase navigation included, sorted ascending by
            // UseOrder. The list is fully materialized before the context is disposed.
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                List<ClientTask> lst = db.ClientTasks.AsNoTracking().Include(x => x.TaskBase).OrderBy(x => x.UseOrder).ToList();
                return lst;
            }
        }

        /// <summary>
        /// add a new client task
        /// </summary>
        public void ClientTaskAdd(ClientTask entity)
        {
            ThrowIfEntityNull(entity);
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                db.ClientTasks.Add(entity);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// update an existing client task
        /// </summary>
        public void ClientTaskUpdate(ClientTask entity)
        {
            ThrowIfEntityNull(entity);
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                // As in TaskUpdate, only the root entity is marked Modified and every scalar
                // column of it is written.
                db.Entry(entity).State = EntityState.Modified;
                db.SaveChanges();
            }
        }

        /// <summary>
        /// remove an existing client task
        /// </summary>
        public void ClientTaskRemove(int entityId)
        {
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                ClientTask ent = db.DemandFind<ClientTask>(entityId);

                db.ClientTasks.Remove(ent);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// get all news
        /// </summary>
        public IEnumerable<News> NewsGet()
        {
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                // Materializes every news row with no filtering or ordering.
                List<News> lst = db.News.AsNoTracking().ToList();
                return lst;
            }
        }

        /// <summary>
        /// add a new news
        /// </summary>
        public void NewsAdd(News entity)
        {
            ThrowIfEntityNull(entity);
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                db.News.Add(entity);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// update an existing news
        /// </summary>
        public void NewsUpdate(News entity)
        {
            ThrowIfEntityNull(entity);
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                // Attach starts tracking the whole reachable graph as Unchanged. The next line
                // then promotes only the root news entity to Modified.
                db.News.Attach(entity);
                db.Entry(entity).State = EntityState.Modified;
                db.SaveChanges();
            }
        }

        /// <summary>
        /// remove an existing news
        /// </summary>
        public void NewsRemove(int entityId)
        {
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                News ent = db.DemandFind<News>(entityId);

                db.News.Remove(ent);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// get all feeds
        /// </summary>
        public IEnumerable<Feed> FeedGet()
        {
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                // Materializes every feed row with no filtering or ordering.
                List<Feed> lst = db.Feeds.AsNoTracking().ToList();
                return lst;
            }
        }

        /// <summary>
        /// add a new feed
        /// </summary>
        public void FeedAdd(Feed entity)
        {
            ThrowIfEntityNull(entity);
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                db.Feeds.Add(entity);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// update an existing feed
        /// </summary>
        public void FeedUpdate(Feed entity)
        {
            ThrowIfEntityNull(entity);
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                // Same attach-then-modify pattern as NewsUpdate: related entities are tracked but
                // not written, and the feed row itself is fully overwritten.
                db.Feeds.Attach(entity);
                db.Entry(entity).State = EntityState.Modified;
                db.SaveChanges();
            }
        }

        /// <summary>
        /// remove an existing feed
        /// </summary>
        public void FeedRemove(int entityId)
        {
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                Feed ent = db.DemandFind<Feed>(entityId);

                db.Feeds.Remove(ent);
                db.SaveChanges();
            }
        }



        /// <summary>
        /// get all settings
        /// </summary>
        public IEnumerable<Setting> SettingGet(IEnumerable<Filter> filter)
        {
            // The filter is compiled to a delegate, so the Where below is LINQ to Objects. Every
            // settings row is read and the predicate is applied in memory.
            Func<Setting, bool> fx = filter.GetExpression<Setting>().Compile();
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                IEnumerable<Setting> lst = db.Settings.AsNoTracking().Where(fx);
                // The total handed to ToResultSet is the count of all settings in the table, not
                // the number that passed the filter.
                return lst.ToResultSet(filter, db.Settings.Count());
            }
        }

        /// <summary>
        /// try to get an existing setting from database
        /// </summary>
        public bool SettingTryGet<T>(string key, out T value)
        {
            // value is preset to default so the out parameter is assigned on every path, including
            // the not-found path.
            value = default(T);
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                // Looks only at settings with no group and compares names case-insensitively, so
                // the keys "Port" and "PORT" match the same row. SingleOrDefault throws if more
                // than one ungrouped row matches. A matching row whose Value is null yields null
                // here and is reported as not found.
                string setting = db.Settings.AsNoTracking()
                    .Where(x => x.GroupName == null)
                    .Where(x => x.Name.ToLower() == key.ToLower())
                    .Select(x => new { x.Value })
                    .SingleOrDefault()?.Value;

                if (setting != null)
                {
                    // The stored string goes through the TypeConverter for T. For example, T = int
                    // with a stored value of "42" yields 42. If the converter cannot convert from
                    // string, value stays default(T) and the method still returns true. A string
                    // that the converter accepts but cannot parse makes ConvertFrom throw.
                    TypeConverter conv = TypeDescriptor.GetConverter(typeof(T));
                    if (conv.CanConvertFrom(setting.GetType()))
                        value = (T)conv.ConvertFrom(setting);
                    // True means a row with a non-null value exists, not that the conversion
                    // succeeded.
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// try to get an existing setting from database
        /// </summary>
        public bool SettingTryGet<T>(string key, string groupName, out T value)
        {
            // Grouped variant of the lookup above. value is preset to default so every path
            // assigns it.
            value = default(T);
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                // The group name is matched with plain equality, while the key is matched
                // case-insensitively. This differs from SettingSet, which lowercases both the key
                // and the group.
                string setting = db.Settings.AsNoTracking()
                    .Where(x => x.GroupName == groupName)
                    .Where(x => x.Name.ToLower() == key.ToLower())
                    .Select(x => new { x.Value })
                    .SingleOrDefault()?.Value;

                if (setting != null)
                {
                    TypeConverter conv = TypeDescriptor.GetConverter(typeof(T));
                    // Same conversion rule as the ungrouped overload: an unconvertible type leaves
                    // default(T) but still returns true.
                    if (conv.CanConvertFrom(setting.GetType()))
                        value = (T)conv.ConvertFrom(setting);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// try to get the value of an existing setting from database
        /// </summary>
        public T SettingGet<T>(string key)
        {
            // Reads from the ungrouped settings only. A missing setting and a setting whose value
            // could not be converted both come back as default(T), for example 0 for int.
            if (SettingTryGet(key, out T result))
                return result;
            return default(T);
        }

        /// <summary>
        /// set the value of an existing setting into database
        /// </summary>
        public void SettingSet(string key, string value, string group = null)
        {
            // A blank key is rejected before any database work.
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentNullException(nameof(key));
            // A blank or whitespace group is normalized to null, so "" and "  " address the same
            // ungrouped setting as no group at all.
            if (string.IsNullOrWhiteSpace(group))
                group = null;

            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                // The key is matched case-insensitively. The group filter added below is also
                // case-insensitive when a group is given; otherwise only rows with a null
                // GroupName match.
                var query = db.Settings.Where(x => x.Name.ToLower() == key.ToLower()).AsQueryable();
                if (!string.IsNullOrWhiteSpace(group))
                    query = query.Where(x => x.GroupName.ToLower() == group.ToLower());
                else
                    query = query.Where(x => x.GroupName == null);

                // SingleOrDefault throws if several rows match the key and group, which leaves the
                // table unchanged.
                var setting = query.SingleOrDefault();
                if (setting == null)
                {
                    //insert a new setting
                    setting = new Setting() { Name = key, Value = value, GroupName = group };
                    // No match: a new row is inserted with the caller's exact key, value and
                    // group.
                    db.Entry(setting).State = EntityState.Added;
                }
                else
                {
                    //update found setting
                    setting.GroupName = group;
                    // On a match the value is replaced, and the name and group are rewritten with
                    // the caller's casing. For example, an existing row named "Port" set through
                    // the key "PORT" is renamed "PORT".
                    setting.Value = value;
                    setting.Name = key;
                    db.Entry(setting).State = EntityState.Modified;
                }
                // The insert or update is committed in this one SaveChanges call.
                db.SaveChanges();
            }
        }

        /// <summary>
        /// safe set method
        /// </summary>
        public bool SettingSafeSet(string key, string value, string group = null)
        {
            // Wraps SettingSet and turns any exception into false. This includes a blank key, a
            // duplicate match and a database failure, and in each case the exception itself is
            // discarded.
            try
            {
                SettingSet(key, value, group);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// get a list of available icons
        /// </summary>
        public IEnumerable<Icon> IconGet()
        {
            // Passes Filter.Default to the filtered overload.
            return IconGet(Filter.Default);
        }

        /// <summary>
        /// get a list of available icons
        /// </summary>
        public IEnumerable<Icon> IconGet(IEnumerable<Filter> filter)
        {
            // The compiled delegate makes the Where run in memory over every icon row. The result
            // is materialized with ToList before the context closes.
            Func<Icon, bool> fx = filter.GetExpression<Icon>().Compile();
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                return db.Icons.AsNoTracking()
                    .Where(fx)
                    .ToList();
            }
        }

        /// <summary>
        /// create a new icon into database
        /// </summary>
        public void IconAdd(Icon entity)
        {
            ThrowIfEntityNull(entity);
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                db.Icons.Add(entity);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// updating an existing icon
        /// </summary>
        public void IconUpdate(Icon entity)
        {
            ThrowIfEntityNull(entity);
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                // Marks only the passed icon as Modified, so all of its scalar columns are
                // overwritten.
                db.Entry(entity).State = EntityState.Modified;
                db.SaveChanges();
            }
        }

        /// <summary>
        /// remove an existing icon
        /// </summary>
        public void IconRemove(int entityId)
        {
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                // The icon is looked up through DemandFind before any host is touched.
                Icon ent = db.DemandFind<Icon>(entityId);
                // Hosts that reference this icon are loaded tracked and have IconId cleared.
                // Because this happens in the same SaveChanges as the removal, the reference
                // clearing and the delete are committed together.
                db.Hosts.Where(x => x.IconId == entityId).ToList().ForEach(host => host.IconId = null);
                db.Icons.Remove(ent);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Gets a list of Attributes
        /// </summary>
        public IEnumerable<Attribute> AttributeGet()
        {
            // Passes Filter.Default to the filtered overload.
            return AttributeGet(Filter.Default);
        }

        /// <summary>
        /// Gets a list of Attributes
        /// </summary>
        /// <param name="filter">Filter to apply while searching attributes</param>
        public IEnumerable<Attribute> AttributeGet(IEnumerable<Filter> filter)
        {
            // The filter is compiled and applied in memory to every attribute row, and the result
            // is returned as a materialized list.
            Func<Attribute, bool> fx = filter.GetExpression<Attribute>().Compile();
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                return db.Attributes.AsNoTracking()
                    .Where(fx)
                    .ToList();
            }
        }

        /// <summary>
        /// Add a new Attribute into database
        /// </summary>
        public void AttributeAdd(Attribute entity)
        {
            // A name must be non-blank and contain no whitespace character at all. For example,
            // "VipLevel" is accepted and "Vip Level" or "Level\t2" is rejected with
            // ArgumentException.
            ThrowIfEntityNull(entity);
            if (string.IsNullOrWhiteSpace(entity.Name))
                throw new ArgumentNullException(nameof(Attribute.Name));
            if (entity.Name.Any(char.IsWhiteSpace))
                throw new ArgumentException(entity.Name, nameof(Attribute.Name));
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                db.Attributes.Add(entity);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Update an existing Attribute
        /// </summary>
        public void AttributeUpdate(Attribute entity)
        {
            // Applies the same name rules as AttributeAdd before overwriting every scalar column
            // of the attribute row.
            ThrowIfEntityNull(entity);
            if (string.IsNullOrWhiteSpace(entity.Name))
                throw new ArgumentNullException(nameof(Attribute.Name));
            if (entity.Name.Any(char.IsWhiteSpace))
                throw new ArgumentException(entity.Name, nameof(Attribute.Name));
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                db.Entry(entity).State = EntityState.Modified;
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Remove an existing attribute
        /// </summary>
        public void AttributeRemove(int entityId)
        {
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                // Only the attribute row is removed here. Whatever happens to user values that
                // reference it is left to the database mapping.
                Attribute ent = db.DemandFind<Attribute>(entityId);
                db.Attributes.Remove(ent);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// gets a list of user attributes
        /// </summary>
        public IEnumerable<UserAttribute> UserAttributeGet()
        {
            // Passes Filter.Default to the filtered overload.
            return UserAttributeGet(Filter.Default);
        }

        /// <summary>
        /// gets a list of user attributes
        /// </summary>
        public IEnumerable<UserAttribute> UserAttributeGet(IEnumerable<Filter> filters)
        {
            // The filter is compiled and applied in memory to every user-attribute row, and the
            // result is returned as a materialized list.
            Func<UserAttribute, bool> fx = filters.GetExpression<UserAttribute>().Compile();
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                return db.UserAttribute.AsNoTracking()
                    .Where(fx)
                    .ToList();
            }
        }

        /// <summary>
        /// Set the value of an attribute for the specified user
        /// </summary>
        public void UserAttributeSetValue(int userId, int attributeId, string value)
        {
            // A blank value is rejected. Clearing an attribute goes through UserAttributeRemove
            // rather than setting an empty value.
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentNullException(nameof(value));

            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                // Delegates to the overload that takes a context, so lookup and write share this
                // single context.
                UserAttributeSetValue(userId, attributeId, value, db);
            }
        }

        /// <summary>
        /// Set the value of an attribute for the specified user
        /// </summary>
        public void UserAttributeSetValue(int userId, string attributeName, string value)
        {
            // The name and the value are both validated before any database access.
            if (string.IsNullOrWhiteSpace(attributeName))
                throw new ArgumentNullException(nameof(attributeName));
            if (string.IsNullOrWhiteSpace(value))
                throw new ArgumentNullException(nameof(value));

            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                // Resolves the attribute by exact name through SingleOrDefault. An unknown name
                // goes to ThrowEntityNotfound, and the resolved Id is then used for the write.
                Attribute attribute = db.Attributes.Where(x => x.Name == attributeName).SingleOrDefault();
                if (attribute == null)
                    ThrowEntityNotfound<Attribute>(attributeName);
                UserAttributeSetValue(userId, attribute.Id, value, db);
            }
        }

        /// <summary>
        /// Resolves the attribute by name, then reads the user's raw string value through the
        /// context-taking overload within the same context.
        /// </summary>
        public string UserAttributeGetValue(int userId, string attributeName)
        {
            if (String.IsNullOrWhiteSpace(attributeName))
                throw new ArgumentNullException(nameof(attributeName));
            using (var db = GetDbNonProxyContext())
            {
                Attribute attribute = db.Attributes.Where(x => x.Name == attributeName).SingleOrDefault();
                if (attribute == null)
                    ThrowEntityNotfound<Attribute>(attributeName);
                return UserAttributeGetValue(userId, attribute.Id, db);
            }
        }

        /// <summary>
        /// Get the value of an attribute for the specified user
        /// </summary>
        public string UserAttributeGetValue(int userId, int attributeId)
        {
            // Id-based read that opens a context only to hand it to the context-taking overload.
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                return UserAttributeGetValue(userId, attributeId, db);
            }
        }

        /// <summary>
        /// get the value of an attribute for the specified user
        /// </summary>
        public T UserAttributeGetValue<T>(int userId, string attributeName)
        {
            // Typed read by name: the attribute is resolved inside one context, and conversion to
            // T is left to the context-taking generic overload.
            if (string.IsNullOrWhiteSpace(attributeName))
                throw new ArgumentNullException(nameof(attributeName));
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                Attribute attribute = db.Attributes.Where(x => x.Name == attributeName).SingleOrDefault();
                if (attribute == null)
                    ThrowEntityNotfound<Attribute>(attributeName);
                return UserAttributeGetValue<T>(userId, attribute.Id, db);
            }
        }

        /// <summary>
        /// get the value of an attribute for the specified user
        /// </summary>
        public T UserAttributeGetValue<T>(int userId, int attributeId)
        {
            // Typed read by id, sharing one context with the context-taking generic overload.
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                return UserAttributeGetValue<T>(userId, attributeId, db);
            }
        }

        /// <summary>
        /// Resolves the attribute by name and returns the result of the context-taking removal
        /// overload unchanged.
        /// </summary>
        public bool UserAttributeRemove(int userId, string attributeName)
        {
            if (string.IsNullOrWhiteSpace(attributeName))
                throw new ArgumentNullException(nameof(attributeName));

            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                Attribute attribute = db.Attributes.Where(x => x.Name == attributeName).SingleOrDefault();
                if (attribute == null)
                    ThrowEntityNotfound<Attribute>(attributeName);
                return UserAttributeRemove(userId, attribute.Id, db);
            }
        }

        /// <summary>
        /// Id-based removal that opens a context only to pass it to the context-taking overload and
        /// return its result.
        /// </summary>
        public bool UserAttributeRemove(int userId, int attributeId)
        {
            using (DefaultDbContext db = GetDbNonProxyContext())
            {
                return UserAttributeRemove(userId, attributeId, db);
            }
        }
    }
}
