/*
 * Creates, updates and deletes the per-user-group host-group entries (UserGroupHostDisallowed
 * rows, each carrying an IsDisallowed flag). Each method opens its own non-proxy context and
 * validates before changing anything, throwing typed exceptions when a user group, host group or
 * entry is missing or when a user group would get a second entry for the same host group. It then
 * applies the change and saves once. Delete only removes an entry that belongs to the given user
 * group.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server;
using Gizmo.Server.Exceptions;
using Gizmo.Web.Api.Models;
using ServerService;
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace ServerService
{
    public partial class Service
    {
        // User Groups Disallowed Host Groups
        public async Task<CreateResult> CreateUserGroupDisallowedHostGroupAsync(int id, UserGroupDisallowedHostGroupModelCreate item)
        {
            using (var cx = GetDbNonProxyContext())
            {
                // Include loads the group's existing entries so the duplicate check below can run
                // in memory on that collection.
                var q = cx.UserGroups.Include(a => a.DissalowedHostGroups).Where(a => a.Id == id);
                var userGroup = await q.FirstOrDefaultAsync();

                if (userGroup == null)
                {
                    throw new EntityNotFoundException(id, typeof(UserGroupModel));
                }

                // A user group may hold at most one entry per host group; e.g. if group 5 already
                // has an entry for host group 2, a second create for host group 2 throws here,
                // before the host group's existence is checked.
                if (userGroup.DissalowedHostGroups.Where(a => a.HostGroupId == item.HostGroupId).Count() > 0)
                {
                    throw new EntityAlreadyReferencedException<HostGroupModel, UserGroupModel>(item.HostGroupId, id);
                }

                // AnyAsync only tests existence, so the host group row itself is never loaded.
                var hostGroupExists = await cx.HostGroups.Where(a => a.Id == item.HostGroupId).AnyAsync();
                if (!hostGroupExists)
                {
                    throw new EntityNotFoundException(item.HostGroupId, typeof(HostGroupModel));
                }

                var disallowedHostGroupEntity = new UserGroupHostDisallowed();

                disallowedHostGroupEntity.UserGroupId = id;
                disallowedHostGroupEntity.HostGroupId = item.HostGroupId;
                disallowedHostGroupEntity.IsDisallowed = item.IsDisallowed;

                // Adding through the navigation collection inserts the new row; its Id is only
                // known after SaveChangesAsync, which is why the result is built afterwards.
                userGroup.DissalowedHostGroups.Add(disallowedHostGroupEntity);
                await cx.SaveChangesAsync();

                return new CreateResult() { Id = disallowedHostGroupEntity.Id };
            }
        }

        public async Task<UpdateResult> UpdateUserGroupDisallowedHostGroupAsync(UserGroupDisallowedHostGroupModelUpdate item)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var q = cx.UserGroupHostDisallowed.Where(a => a.Id == item.Id);
                var entity = await q.FirstOrDefaultAsync();
                if (entity == null)
                {
                    throw new EntityNotFoundException(item.Id, typeof(UserGroupDisallowedHostGroupModel));
                }

                // Lookups run only when the (user group, host group) pair changes; an update that
                // only flips IsDisallowed skips straight to the assignment.
                if (entity.UserGroupId != item.UserGroupId || entity.HostGroupId != item.HostGroupId)
                {
                    // verificar duplicidade caso mude usergroupid ou hostgroupid da entidade.

                    var qq = cx.UserGroups.Include(a => a.DissalowedHostGroups).Where(a => a.Id == item.UserGroupId);
                    // The target group is loaded with its entries even when only the host group
                    // changed, because the duplicate test below needs them.
                    var userGroup = await qq.FirstOrDefaultAsync();

                    // A missing group is reported only when the group id actually changes;
                    // otherwise the loaded group is the entry's own current group.
                    if (entity.UserGroupId != item.UserGroupId && userGroup == null)
                    {
                        throw new EntityNotFoundException(item.UserGroupId, typeof(UserGroupModel));
                    }

                    // The entry being updated cannot match itself here: either the target group
                    // differs from its own or its host group differs from the new one, so any
                    // match is another entry.
                    if (userGroup.DissalowedHostGroups.Where(a => a.HostGroupId == item.HostGroupId).Count() > 0)
                    {
                        throw new EntityAlreadyReferencedException<HostGroupModel, UserGroupModel>(item.HostGroupId, item.UserGroupId);
                    }

                    // Host group existence is checked only when a new host group id is requested.
                    if (entity.HostGroupId != item.HostGroupId)
                    {
                        var hostGroupExists = await cx.HostGroups.Where(a => a.Id == item.HostGroupId).AnyAsync();
                        if (!hostGroupExists)
                        {
                            throw new EntityNotFoundException(item.HostGroupId, typeof(HostGroupModel));
                        }
                    }
                }

                // Values are copied onto the tracked entity, so SaveChangesAsync updates the
                // existing row in place.
                entity.UserGroupId = item.UserGroupId;
                entity.HostGroupId = item.HostGroupId;
                entity.IsDisallowed = item.IsDisallowed;

                await cx.SaveChangesAsync();

                return new UpdateResult();
            }
        }

        public async Task<DeleteResult> DeleteUserGroupDisallowedHostGroupAsync(int id, int userGroupDisallowedHostGroupId)
        {
            using (var cx = GetDbNonProxyContext())
            {
                // Requiring both ids means an entry that belongs to another user group is reported
                // as not found rather than removed.
                var q = cx.UserGroupHostDisallowed.Where(a => a.UserGroupId == id && a.Id == userGroupDisallowedHostGroupId);
                var e = await q.FirstOrDefaultAsync();
                if (e == null)
                {
                    throw new EntityNotFoundException(userGroupDisallowedHostGroupId, typeof(UserGroupDisallowedHostGroupModel));
                }

                cx.UserGroupHostDisallowed.Remove(e);
                await cx.SaveChangesAsync();

                return new DeleteResult();
            }
        }
    }
}
