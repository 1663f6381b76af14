/*
 * Create, read, update and delete operations for user groups, host groups and security profiles,
 * on the partial Service class that MEF exports under many contracts. Each method opens and
 * disposes its own non-proxy context, so reads return detached entities and updates attach the
 * graph that is passed in. Adding or updating a default user group clears the flag on every other
 * stored default group. Removing a user group moves its users inside a transaction and deletes the
 * rows that reference the group. After commit it raises the cached events and the per-user post
 * hooks.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using SecurityProfile = Gizmo.DAL.Entities.SecurityProfile;
using Gizmo.Server;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Model;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.Extensions.Hosting;
using System.Linq;
using System.Net.NetworkInformation;
using Microsoft.EntityFrameworkCore;

using SharedLib;
using System.Net.Http;
using System.Collections.Concurrent;
using System.Threading.Tasks.Dataflow;
using Gizmo.Web.Api;

namespace ServerService
{
    [Export(typeof(IGizmoService))]
    [Export(typeof(IHostService))]
    [Export(typeof(ILicenseManagmentService))]
    [Export(typeof(IConfigurableService))]
    [Export(typeof(IUserService))]
    [Export(typeof(IGizmoServiceLog))]
    [Export(typeof(IDBRepository))]
    [Export]
    [Export(typeof(IGizmoDbContextProvider))]
    [Export(typeof(IGizmoDbContextProviderConcrete))]
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService, IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, IDatabaseTransactionsService
    {
        /// <summary>
        /// Related collections are loaded eagerly with Include because the context is disposed
        /// before callers can touch them.
        /// </summary>
        public IEnumerable<UserGroup> UserGroupGet() { using (var db = GetDbNonProxyContext()) return db.UserGroups.AsNoTracking().Include(x => x.ProductPrices).Include(x => x.DissalowedHostGroups).Include(x => x.DissalowedProducts).ToList(); }
        /// <summary>
        /// Find returns null for an unknown id and loads no related collections.
        /// </summary>
        public UserGroup UserGroupGet(int entityId) { using (var db = GetDbNonProxyContext()) return db.UserGroups.Find(entityId); }
        public void UserGroupAdd(UserGroup entity)
        {
            ThrowIfEntityNull(entity);
            using (var db = GetDbNonProxyContext())
            {
                db.UserGroups.Add(entity);
                // The query reads only saved rows, so the group being added is not among them and
                // keeps its flag. For example, with group 3 stored as default, adding a new
                // default clears group 3 in the same SaveChanges.
                if (entity.IsDefault)
                {
                    var groups = db.UserGroups.Where(a => a.IsDefault).ToList();
                    foreach (var group in groups)
                    {
                        group.IsDefault = false;
                        db.Entry(group).State = EntityState.Modified;
                    }
                }
                db.SaveChanges();
            }
        }
        public void UserGroupUpdate(UserGroup entity)
        {
            ThrowIfEntityNull(entity);
            using (var db = GetDbNonProxyContext())
            {
                // Disallowed host-group links with Id 0 are inserted and the rest are marked
                // modified. Only links present in the passed collection are written; none are
                // deleted here.
                foreach (var c in entity.DissalowedHostGroups.Where(x => x.Id == 0))
                {
                    db.Entry(c).State = EntityState.Added;
                }

                foreach (var c in entity.DissalowedHostGroups.Where(x => x.Id != 0))
                {
                    db.Entry(c).State = EntityState.Modified;
                }

                // The child entries are set first; marking the group itself modified then updates
                // all of its scalar columns.
                db.UserGroups.Attach(entity);
                db.Entry(entity).State = EntityState.Modified;

                if (entity.IsDefault)
                {
                    // Excluding the group's own id keeps its flag and avoids tracking a second
                    // instance with the attached key.
                    var groups = db.UserGroups.Where(a => a.IsDefault && a.Id != entity.Id).ToList();
                    foreach (var group in groups)
                    {
                        group.IsDefault = false;
                        db.Entry(group).State = EntityState.Modified;
                    }
                }
                db.SaveChanges();
            }
        }

        public void UserGroupRemove(int entityId)
        {
            // With no replacement group, removal throws if any user still belongs to the group.
            UserGroupRemove(entityId, null);
        }
        public void UserGroupRemove(int entityId, int? newUserGroup)
        {
            using (var db = GetDbNonProxyContext())
            {
                var entity = db.DemandFind<UserGroup>(entityId);
                using (var trans = db.Database.BeginTransaction())
                    try
                    {
                        // Event caching is paired with RaiseEventCache after the commit below.
                        db.IsEventsCached = true;

                        // With automatic detection off during the bulk edits, the explicit
                        // DetectChanges before SaveChanges picks up the changes and removals.
                        db.ChangeTracker.AutoDetectChangesEnabled = false;

                        if (newUserGroup == null)
                        {
                            // A group that still has users is rejected with ArgumentException when
                            // newUserGroup is null; an empty group can be removed with null.
                            if (db.UsersMember.Where(user => user.UserGroupId == entityId).Any())
                            {
                                throw new ArgumentException("User group contains users and next group not specified.", nameof(newUserGroup));
                            }
                        }

                        var users = db.UsersMember.Where(x => x.UserGroupId == entityId).ToList();

                        foreach (var user in users)
                        {
                            // This loop runs only when users exist, and in that case the check
                            // above has already thrown if newUserGroup is null. Only UserGroupId
                            // and IsNegativeBalanceAllowed, which is reset to null, are flagged
                            // modified.
                            user.UserGroupId = newUserGroup.Value;
                            user.IsNegativeBalanceAllowed = null;
                            db.Entry(user).Property(x => x.UserGroupId).IsModified = true;
                            db.Entry(user).Property(x => x.IsNegativeBalanceAllowed).IsModified = true;
                        }

                        // Host groups that use this group as their default guest group are
                        // unlinked, not deleted.
                        var hostGroups = db.HostGroups.Where(hg => hg.DefaultGuestGroupId == entityId).ToList();
                        foreach (var hg in hostGroups) { hg.DefaultGuestGroupId = null; db.Entry(hg).Property(x => x.DefaultGuestGroupId).IsModified = true; }

                        // Dependent rows are removed in the same save: bundled and plain product
                        // prices, host-disallow links and host-group bill profiles.
                        var bunledPrices = db.BunledProductUserPrices.Where(x => x.UserGroupId == entityId);
                        db.BunledProductUserPrices.RemoveRange(bunledPrices);

                        var prices = db.ProductUserPrices.Where(x => x.UserGroupId == entityId);
                        db.ProductUserPrices.RemoveRange(prices);

                        db.UserGroupHostDisallowed.RemoveRange(db.UserGroupHostDisallowed.Where(ug => ug.UserGroupId == entityId));

                        db.HostGroupBillProfile.RemoveRange(db.HostGroupBillProfile.Where(hg => hg.UserGroupId == entityId));

                        db.UserGroups.Remove(entity);

                        db.ChangeTracker.DetectChanges();
                        db.SaveChanges();
                        // The save and commit both precede event raising, so a rolled-back removal
                        // raises nothing.
                        trans.Commit();

                        db.RaiseEventCache();

                        foreach (var user in users)
                        {
                            // Each moved user gets a group-change call with the old and new ids,
                            // then a negative-balance call with null.
                            OnPostUserSetGroup(user.Id, entityId, newUserGroup.Value);
                            OnPostUserAllowNegativeBalance(user.Id, null);
                        }
                    }
                    catch
                    { trans.Rollback(); throw; }
            }
        }

        public IEnumerable<HostGroup> UserGroupHostDisallowedGet(int userGroupId)
        {
            using (var db = GetDbNonProxyContext())
            {
                // Returns only host groups whose link is flagged disallowed.
                return db.UserGroupHostDisallowed.AsNoTracking()
       .Where(x => x.UserGroupId == userGroupId & x.IsDisallowed)
       .Select(x => x.HostGroup)
       .ToList();
            }
        }
        public void UserGroupHostDisallowedSet(int userGroupId, int hostGroupId, bool disallow)
        {
            using (var db = GetDbNonProxyContext())
            {
                // SingleOrDefault expects at most one link per user-group and host-group pair and
                // throws if there are more.
                var disallowed = db.UserGroupHostDisallowed
                    .Where(x => x.UserGroupId == userGroupId & x.HostGroupId == hostGroupId)
                    .SingleOrDefault();
                if (disallowed == null)
                {
                    disallowed = new UserGroupHostDisallowed() { UserGroupId = userGroupId, HostGroupId = hostGroupId };
                    // A missing link is inserted; an existing one is marked modified, so the flag
                    // written below is saved either way.
                    db.Entry(disallowed).State = EntityState.Added;
                }
                else
                {
                    db.Entry(disallowed).State = EntityState.Modified;
                }

                disallowed.IsDisallowed = disallow;

                db.SaveChanges();
            }
        }

        /// <summary>
        /// Returns false when no link exists or the link is not flagged disallowed.
        /// </summary>
        public bool UserGroupHostIsDisallowedGet(int userGroupId, int hostGroupId)
        {
            using (var db = GetDbNonProxyContext())
                return db.UserGroupHostDisallowed.AsNoTracking().Where(x => x.UserGroupId == userGroupId & x.HostGroupId == hostGroupId & x.IsDisallowed).Any();
        }



        public UserInfoTypes? UserGroupDefaultRequiredInfoGet()
        {
            using (var db = GetDbNonProxyContext())
            {
                // Uses the first default group found and returns null when no group is default.
                var defaultgroup = db.UserGroups.Where(ug => ug.IsDefault).FirstOrDefault();

                return defaultgroup != null ? (UserInfoTypes?)defaultgroup.RequiredUserInfo : null;
            }
        }

        /// <summary>
        /// Eager Include loading again, since the context is disposed on return.
        /// </summary>
        public IEnumerable<HostGroup> HostGroupGet() { using (var db = GetDbNonProxyContext()) return db.HostGroups.AsNoTracking().Include(x => x.UserBillProfiles).Include(x => x.DisallowedTimeOffers).Include(x => x.DisallowedUserGroups).ToList(); }

        public HostGroup HostGroupGet(int enitityId) { using (var db = GetDbNonProxyContext()) return db.HostGroups.Find(enitityId); }

        public void HostGroupAdd(HostGroup entity)
        {
            ThrowIfEntityNull(entity);
            using (var db = GetDbNonProxyContext())
            {
                db.HostGroups.Add(entity);
                db.SaveChanges();
            }
        }
        public void HostGroupUpdate(HostGroup entity)
        {
            ThrowIfEntityNull(entity);
            using (var db = GetDbNonProxyContext())
            {
                // upSet stays a deferred query over the incoming nonzero ids and is evaluated
                // inside notInSet. For example, with stored profiles 4, 5 and 6 and incoming 4, 6
                // and a new one with Id 0, the new one is inserted, 4 and 6 are updated and 5 is
                // deleted.
                var upSet = entity.UserBillProfiles.Where(up => up.Id != 0).Select(up => up.Id);

                foreach (var c in entity.UserBillProfiles.Where(x => x.Id == 0))
                {
                    db.Entry(c).State = EntityState.Added;
                }
                foreach (var c in entity.UserBillProfiles.Where(x => x.Id != 0))
                {
                    db.Entry(c).State = EntityState.Modified;
                }

                var notInSet = db.HostGroupBillProfile.Where(gp => gp.HostGroupId == entity.Id).Where(gp => !upSet.Contains(gp.Id));
                db.HostGroupBillProfile.RemoveRange(notInSet);

                db.HostGroups.Attach(entity);
                db.Entry(entity).State = EntityState.Modified;
                db.SaveChanges();
            }
        }

        public void HostGroupRemove(int entityId)
        {
            using (var db = GetDbNonProxyContext())
            {
                var entity = db.DemandFind<HostGroup>(entityId);
                // Loading the hosts lets clearing the collection sever each host's link to the
                // group before the group is removed.
                db.Entry(entity).Collection(x => x.Hosts).Load();
                entity.Hosts.Clear();
                // Disallow links that reference the host group are deleted with it.
                db.UserGroupHostDisallowed.RemoveRange(db.UserGroupHostDisallowed.Where(ug => ug.HostGroupId == entityId));
                db.HostGroups.Remove(entity);
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Eager loading of policies and restrictions, since the context is disposed on return.
        /// </summary>
        public IEnumerable<SecurityProfile> SecurityProfileGet() { using (var db = GetDbNonProxyContext()) return db.SecurityProfiles.AsNoTracking().Include(p => p.Policies).Include(r => r.Restrictions).ToList(); }

        public void SecurityProfileAdd(SecurityProfile entity)
        {
            ThrowIfEntityNull(entity);
            using (var db = GetDbNonProxyContext())
            {
                db.SecurityProfiles.Add(entity);
                db.SaveChanges();
            }
        }
    }
}
