/*
 * Data-access operations of the service for security profiles, logs, variables, plugin libraries,
 * mappings and tasks. Each method opens its own context in a using block, runs one query or change
 * set and disposes it, so entities that are returned are detached and any query must be
 * materialized before returning. Updates take detached graphs back from callers and reattach them
 * by setting entry states, with an Id of zero meaning a new row. Log writes do not touch the
 * database here: every LogAdd overload funnels into LogAdd(Log), which publishes on
 * _logEventSubject, while LogRemove is the only log method that deletes rows.
 */
using System;
using Gizmo.DAL.Entities;
using SecurityProfile = Gizmo.DAL.Entities.SecurityProfile;
using System.Linq;
using Gizmo.DAL.Contexts;
using SharedLib;
using SharedLib.Configuration;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;
using Microsoft.EntityFrameworkCore;
using System.Net.NetworkInformation;
using Gizmo.DAL;
using Gizmo.Server.Services.Repositories;
using System.ComponentModel.Composition;
using System.Reactive.Subjects;
using System.Reactive.Linq;
using Microsoft.Extensions.Caching.Memory;
using System.Collections.Concurrent;
using System.Runtime.Serialization;
using TransformLib;
using System.CodeDom.Compiler;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis;
using System.Reactive;
using Gizmo.Shared;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace ServerService
{
    public partial class Service : IGizmoService, IUserService, IGizmoDbContextProvider
    {
        #region security profile
        /// <summary>
        /// Synchronizes a detached profile and its child collections: rows in the database that are
        /// missing from the incoming lists are deleted, incoming children with Id 0 are inserted
        /// and the rest are updated. For example, with stored policies 5 and 7 and incoming
        /// policies 5 and 0, policy 7 is deleted, 5 is updated and the new one is inserted.
        /// </summary>
        public void SecurityProfileUpdate(SecurityProfile entity)
        {
            ThrowIfEntityNull(entity);
            using (var db = GetDbNonProxyContext())
            {
                // These are deferred projections over the incoming collections; inside the queries
                // below, Contains is translated into an id list filter.
                var policies = entity.Policies.Select(x => x.Id);
                var restrictions = entity.Restrictions.Select(x => x.Id);
                //get policies and restrictions that haven't been updated and remove them
                var removedPolicies = db.Policies.Where(x => x.SecurityProfileId == entity.Id && !policies.Contains(x.Id));
                var removedRestrictions = db.Restrictions.Where(x => x.SecurityProfileId == entity.Id && !restrictions.Contains(x.Id));
                db.Policies.RemoveRange(removedPolicies);//this will silently ignore removal of non-existent objects:http://stackoverflow.com/questions/22674141/what-happens-when-you-attempt-to-remove-non-existing-object-from-dbcontext
                db.Restrictions.RemoveRange(removedRestrictions);
                //try to update/insert policy and restrictions as described here: http://stackoverflow.com/questions/15336248/entity-framework-5-updating-a-record
                foreach (var restriction in entity.Restrictions)
                    db.Entry(restriction).State = restriction.Id == default(int) ? EntityState.Added : EntityState.Modified;
                foreach (var policy in entity.Policies)
                    db.Entry(policy).State = policy.Id == default(int) ? EntityState.Added : EntityState.Modified;
                // The profile's own scalar columns are all overwritten, and everything goes to the
                // database in a single SaveChanges.
                db.Entry(entity).State = EntityState.Modified;
                db.SaveChanges();
            }
        }

        public void SecurityProfileRemove(int entityId)
        {
            using (var db = GetDbNonProxyContext())
            {
                var entity = db.DemandFind<SecurityProfile>(entityId);
                // Both many-to-many collections are loaded and then cleared, so the tracked link
                // rows to host and user groups are removed in the same SaveChanges that deletes
                // the profile.
                db.Entry(entity).Collection(x => x.HostGroups).Load();
                db.Entry(entity).Collection(x => x.UserGroups).Load();
                entity.UserGroups.Clear();
                entity.HostGroups.Clear();
                db.SecurityProfiles.Remove(entity);
                db.SaveChanges();
            }
        }
        #endregion

        #region log
        /// <summary>
        /// Get all log entries
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Log> LogGet()
        {
            using (var db = GetDbNonProxyContext())
            {
                // ToList runs the query before the context is disposed; a lazy query returned from
                // here would fail once enumerated.
                return db.Log.AsNoTracking().ToList();
            }
        }

        /// <summary>
        /// Get a log based on its Id
        /// </summary>
        /// <param name="messageId"></param>
        /// <returns></returns>
        public Log LogGet(int messageId)
        {
            using (var db = GetDbNonProxyContext())
            {
                // Includes the stored exception data. Returns null when no entry has this Id.
                return db.Log.AsNoTracking().Include(x => x.Exception).Where(x => x.Id == messageId).SingleOrDefault();
            }
        }

        /// <summary>
        /// 根据日志过滤条件获取日志列表
        /// </summary>
        /// <param name="pattern"></param>
        /// <param name="maxDate"></param>
        /// <param name="pageNumber"></param>
        /// <param name="recordsPerPage"></param>
        /// <param name="totalRecords"></param>
        /// <returns></returns>
        public IEnumerable<Log> LogGet(Log pattern,DateTime maxDate, int pageNumber, int recordsPerPage, out int totalRecords)
        {
            // The pattern entity only carries filters: Time is the lower date bound, Message is a
            // free-text filter and MessageType is a flag mask.
            using (var db = GetDbNonProxyContext())
            {
                var minDate = pattern.Time;
                var filter = pattern.Message;
                var eventType = pattern.MessageType;
                // The bitwise AND keeps any entry that shares at least one flag with the mask, so
                // a mask of zero matches nothing.
                var result = db.Log.AsNoTracking().Where(x => x.Time <= maxDate && x.Time >= minDate).Where(x=>(x.MessageType & eventType) > 0);
                // A blank filter skips the text search. Otherwise a match in the message, host
                // name or module version is enough.
                if (!string.IsNullOrWhiteSpace(filter))
                    result = result.Where(x => x.Message.Contains(filter) || x.Hostname.Contains(filter) || x.ModuleVersion.Contains(filter));

                // pageNumber starts at 1: page 3 with 20 records per page skips 40 rows.
                var startIndex = (pageNumber - 1) * recordsPerPage;
                // The count is taken before ordering and paging, so totalRecords covers all
                // matches and not just the returned page.
                totalRecords = result.Count();
                // Newest entries come first, so page 1 holds the most recent matches.
                result = result.OrderByDescending(x => x.Time);
                return result.Skip(startIndex).Take(recordsPerPage).ToList();
            }
        }

        /// <summary>
        /// Only publishes the entry to subscribers of _logEventSubject. Storing it is left to
        /// whatever subscribes.
        /// </summary>
        public void LogAdd(Log entity)
        {
            ThrowIfEntityNull(entity);
            _logEventSubject.OnNext(entity);//push log event to any subscibers such as SignalR broadcasters
        }

        /// <summary>
        /// Turns the exception into bytes when it can, builds a Log entity and hands it to
        /// LogAdd(Log).
        /// </summary>
        public void LogAdd(string message, LogCategories category, EventTypes messageType, string hostName, int? hostNumber, DateTime time, ApplicationModule module, Exception ex)
        {
            byte[] logExceptionData = null;
            if (ex != null)
            {
                try//trying to serialize the actual exception
                {
                    // The first attempt serializes the real exception and keeps its type and
                    // details.
                    logExceptionData = ex.Serialize();
                }
                catch (SerializationException) { }//likely not a serializable exception
                catch (Exception e) { TraceMessage("Failed processing log exception data. Original exception " + ex.Message, e.Message); }
                // The fallback keeps only the message, wrapped in a plain Exception. If that also
                // fails, the entry is logged without exception data.
                if (logExceptionData == null)
                    try//trying to serialize an exception wrapper around the original exception
                    {
                        logExceptionData = new Exception(ex.Message).Serialize();//wrapping bc Exception itself is serializable
                    }
                    catch (Exception e) { TraceMessage("Failed wrapping exception.", e.Message); }
            }
            // Exception stays null when there was no exception or both serialization attempts
            // failed.
            var entity = new Log()
            {
                Message = message,
                MessageType = messageType,
                Category = category,
                Hostname = hostName,
                HostNumber = hostNumber,
                Time = time,
                ModuleVersion = module.ModuleVersion,
                ModuleType = module.ModuleType,
                Exception = (logExceptionData!=null) ? new LogException() { ExceptionData = logExceptionData } : null
            };
            LogAdd(entity);
        }

        /// <summary>
        /// Uses this machine's name, no host number, local time and a new ApplicationModule(true)
        /// for module version and type.
        /// </summary>
        public void LogAdd(string message, LogCategories category, EventTypes logType)
        {
            LogAdd(message, category, logType, Environment.MachineName, null, DateTime.Now, new ApplicationModule(true), null);
        }

        public void LogAddInformation(string message, LogCategories category)
        {
            LogAdd(message, category, EventTypes.Information);
        }
        public void LogAddWarning(string message, LogCategories category = LogCategories.Generic)
        {
            LogAdd(message, category, EventTypes.Warning);
        }
        public void LogAddEvent(string message, LogCategories category)
        {
            LogAdd(message, category, EventTypes.Event);
        }
        /// <summary>
        /// Like the overload below, except the caller supplies the host name.
        /// </summary>
        public void LogAddError(string informationMessage, Exception ex, LogCategories category, string hostName)
        {
            LogAdd(informationMessage, category, EventTypes.Error, hostName, null, DateTime.Now, new ApplicationModule(true), ex);
        }

        public void LogAddError(string message, Exception ex, LogCategories category = LogCategories.Generic)
        {
            LogAdd(message, category, EventTypes.Error, Environment.MachineName, null, DateTime.Now, new ApplicationModule(true), ex);
        }

        public void LogAddError(string message, LogCategories category)
        {
            // Passing a null exception means the entry carries no exception data.
            LogAddError(message, null, category);
        }

        /// <summary>
        /// Deletes every entry strictly older than the given time. Matching rows are loaded into
        /// the context before they are removed, so a large range loads many entities.
        /// </summary>
        public void LogRemove(DateTime time)
        {
            using (var db = Database.GetDbContext())
            {
                db.Log.RemoveRange(db.Log.Where(x => x.Time < time));
                db.SaveChanges();
            }
        }
        #endregion
        #region variable
        /// <summary>
        /// 获取所有自定义变量列表
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Variable> VariableGet()
        {
            using (var db = GetDbNonProxyContext())
            {
                // Results are ordered by UseOrder, which VariableUpdate(IEnumerable) sets from
                // list position.
                var query = db.Variables.AsNoTracking().OrderBy(x => x.UseOrder);
                return query.ToList();
            }
        }

        /// <summary>
        /// 根据作用域获取自定义变量列表
        /// </summary>
        /// <param name="scope"></param>
        /// <returns></returns>
        public IEnumerable<Variable> VariableGet(ModuleScopes scope)
        {
            using (var db = GetDbNonProxyContext())
            {
                // HasFlag keeps variables whose Scope contains every bit of the requested scope.
                var query = db.Variables.Where(x=>x.Scope.HasFlag(scope)).OrderBy(x => x.UseOrder);
                return query.ToList();
            }
        }

        /// <summary>
        /// 添加变量
        /// </summary>
        /// <param name="entity"></param>
        public void VariableAdd(Variable entity)
        {
            ThrowIfEntityNull(entity);
            using (var db = GetDbNonProxyContext())
            {
                db.Variables.Add(entity);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// 更新变量名称和作用域
        /// </summary>
        /// <param name="entity"></param>
        public void VariableUpdate(Variable entity)
        {
            ThrowIfEntityNull(entity);
            using (var db = GetDbNonProxyContext())
            {
                // Attaching and marking the entity Modified writes all of its columns, not only
                // the name and scope.
                db.Variables.Attach(entity);
                db.Entry(entity).State = EntityState.Modified;
                db.SaveChanges();
            }
        }

        /// <summary>
        /// 更新多个变量名称或者作用域
        /// </summary>
        /// <param name="entitySet"></param>
        public void VariableUpdate(IEnumerable<Variable> entitySet)
        {
            // Treats the given list as the complete new set: stored variables absent from it are
            // deleted, the rest are inserted or updated, and list order becomes UseOrder.
            ThrowIfEntitySetNull(entitySet);
            using (var cx = GetDbContext())
            {
                // Loaded without tracking, so only the rows being deleted get attached. Rows whose
                // ids are also in the incoming list never become tracked twice.
                var variables = cx.Variables.AsNoTracking().ToList();
                var vars = entitySet.ToList();
                var currentIds = vars.Select(x => x.Id);
                foreach (var variable in variables)
                    if (!currentIds.Contains(variable.Id))
                        cx.Entry(variable).State = EntityState.Deleted;
                // UseOrder is the list index. For [A (Id 4), B (Id 0), C (Id 9)] the orders are 0,
                // 1 and 2, B is inserted, A and C are updated, and any stored id outside {4, 0, 9}
                // is deleted.
                vars.ForEach(x => { x.UseOrder = vars.IndexOf(x); cx.Entry(x).State = x.Id == 0 ? EntityState.Added : EntityState.Modified; });
                cx.SaveChanges();
            }
        }

        /// <summary>
        /// 移除变量
        /// </summary>
        /// <param name="entityId"></param>
        public void VariableRemove(int entityId)
        {
            using (var db = GetDbNonProxyContext())
            {
                var log = db.DemandFind<Variable>(entityId);
                db.Variables.Remove(log);
                db.SaveChanges();
            }
        }
        #endregion
        #region plugins

        /// <summary>
        /// 获取所有插件列表
        /// </summary>
        /// <returns></returns>
        public IEnumerable<PluginLibrary> PluginLibGet()
        {
            using (var db = GetDbNonProxyContext())
            {
                return db.PluginLibraries.AsNoTracking().ToList();
            }
        }

        /// <summary>
        /// 根据作用域获取插件列表
        /// </summary>
        /// <param name="scope"></param>
        /// <returns></returns>
        public IEnumerable<PluginLibrary> PluginLibGet(ModuleScopes scope)
        {
            using (var db = GetDbNonProxyContext())
            {
                // Returns libraries whose Scope contains every bit of the requested scope, enabled
                // or not.
                return db.PluginLibraries.AsNoTracking().Where(x => x.Scope.HasFlag(scope)).ToList();
            }
        }

        /// <summary>
        /// Pairs each enabled library in the scope with the bytes of its file from the plugins
        /// folder.
        /// </summary>
        public IEnumerable<Tuple<PluginLibrary, byte[]>> PluginLibGetFiles(ModuleScopes scope)
        {
            using (var db = GetDbNonProxyContext())
            {
                // The query is enumerated by the loop below while the context is still open.
                var cache = db.PluginLibraries.Where(x => x.IsEnabled && x.Scope.HasFlag(scope));
                var result = new List<Tuple<PluginLibrary, byte[]>>();
                foreach (var pluginLib in cache)
                {
                    var path = System.IO.Path.Combine(SETTINGS_PLUGINS_FOLDER_PATH, pluginLib.FileName);
                    // A missing file gives null contents, but the library is still returned, so
                    // callers must handle a null byte array.
                    var contents = File.Exists(path) ? File.ReadAllBytes(path) : null;
                    var tuple = new Tuple<PluginLibrary, byte[]>(pluginLib, contents);
                    result.Add(tuple);
                }
                return result;
            }

        }

        /// <summary>
        /// Only IsEnabled and Scope are marked modified, so changes to any other property of the
        /// incoming entity are not saved.
        /// </summary>
        public void PluginLibUpdate(PluginLibrary entity)
        {
            ThrowIfEntityNull(entity);
            using (var db = GetDbNonProxyContext())
            {
                db.PluginLibraries.Attach(entity);
                db.Entry(entity).Property(x => x.IsEnabled).IsModified = true;
                db.Entry(entity).Property(x => x.Scope).IsModified = true;
                db.SaveChanges();
            }
        }

        #endregion
        #region mapping
        /// <summary>
        /// 获取所有映射列表
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Mapping> MappingGet()
        {
            using (var db = GetDbNonProxyContext())
            {
                return db.Mappings.AsNoTracking().ToList();
            }
        }

        /// <summary>
        /// 添加映射
        /// </summary>
        /// <param name="entity"></param>
        public void MappingAdd(Mapping entity)
        {
            ThrowIfEntityNull(entity);
            using (var db = GetDbNonProxyContext())
            {
                db.Mappings.Add(entity);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// 更新映射
        /// </summary>
        /// <param name="entity"></param>
        public void MappingUpdate(Mapping entity)
        {
            ThrowIfEntityNull(entity);
            using (var db = GetDbNonProxyContext())
            {
                // Attached as Modified, so every column of the mapping is overwritten.
                db.Mappings.Attach(entity);
                db.Entry(entity).State = EntityState.Modified;
                db.SaveChanges();
            }
        }

        /// <summary>
        /// 移除映射
        /// </summary>
        /// <param name="entityId"></param>
        public void MappingRemove(int entityId)
        {
            using (var db = GetDbNonProxyContext())
            {
                var entity = db.DemandFind<Mapping>(entityId);
                db.Mappings.Remove(entity);
                db.SaveChanges();
            }
        }
        #endregion
        #region Task
        /// <summary>
        /// 获取用于客户端和服务端的 任务 列表
        /// </summary>
        /// <returns></returns>
        public IEnumerable<TaskBase> TaskGet()
        {
            using (var db = GetDbNonProxyContext())
            {
                // Both usage navigations are eagerly loaded, because lazy loading cannot run after
                // the context is disposed.
                return db.Tasks.AsNoTracking().Include(x => x.UsedByTask).Include(x => x.UsedByAppExe).ToList();
            }
        }
        #endregion
    }
}
