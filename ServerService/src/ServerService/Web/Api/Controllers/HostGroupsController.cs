/*
 * Serves read-only HTTP GET endpoints for host groups: a list of all groups, one group by id, and
 * the ids of user groups disallowed on a group. Each action opens its own database context from
 * the injected service and disposes it when the action ends. The queries project entities into
 * HostGroupInfo or plain ids. The two per-id actions call DemandFindAsync on the id before running
 * their main query.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using Gizmo.Server.Web.Api.Controllers;
using Gizmo.Shared;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ServerService.Web.Api.Controllers.Models;

namespace ServerService.Web.Api.Controllers;

/// <inheritdoc />
[ApiVersion("1.0")]
public class HostGroupsController : SecuredControllerWithServiceBase
{
    /// <inheritdoc />
    public HostGroupsController(Service service)
        : base(service)
    {
    }

    [HttpGet]
    public async Task<ActionResult<IEnumerable<HostGroupInfo>>> GetAsync()
    {
        // The await sits inside the using block, so the list is fully read before the context is
        // disposed.
        using (var cx = Service.GetDbNonProxyContext())
            return await cx.HostGroups.Select(hg => new HostGroupInfo
            {
                Id = hg.Id,
                Name = hg.Name,
                AppGroupId = hg.AppGroupId,
                DefaultGuestGroupId = hg.DefaultGuestGroupId,
                SecurityProfileId = hg.SecurityProfileId,
                Options = hg.Options,
                SkinName = hg.SkinName
            }).ToListAsync();
    }

    [HttpGet("{hostGroupId}")]
    public async Task<ActionResult<HostGroupInfo>> GetByIdAsync(int hostGroupId)
    {
        using (var cx = Service.GetDbNonProxyContext())
        {
            // This lookup runs before the projection, and its result is discarded. FirstAsync
            // below throws if no row matches the id.
            await cx.DemandFindAsync<Gizmo.DAL.Entities.HostGroup>(hostGroupId);

            var hg = await cx.HostGroups.Where(group => group.Id == hostGroupId).Select(hg => new HostGroupInfo
            {
                Id = hg.Id,
                Name = hg.Name,
                AppGroupId = hg.AppGroupId,
                DefaultGuestGroupId = hg.DefaultGuestGroupId,
                SecurityProfileId = hg.SecurityProfileId,
                Options = hg.Options,
                SkinName = hg.SkinName
            }).FirstAsync();
            return hg;
        }
    }

    [HttpGet("{hostGroupId}/disallowedUserGroups")]
    public async Task<ActionResult<IEnumerable<int>>> DisallowedUserGroupsAsync(int hostGroupId)
    {
        using (var cx = Service.GetDbNonProxyContext())
        {
            await cx.DemandFindAsync<Gizmo.DAL.Entities.HostGroup>(hostGroupId);
            // Rows whose IsDisallowed flag is false are left out, so a group with no flagged rows
            // returns an empty list.
            var userGroups = await cx.UserGroupHostDisallowed.Where(UG =>
                    UG.IsDisallowed == true && UG.HostGroupId == hostGroupId)
                .Select(ug => ug.UserGroupId)
                .ToListAsync();
            return userGroups;
        }
    }
}
