/*
 * Removes one application from one application group and saves the change in its own database
 * context. It throws EntityNotFoundException when the group id is unknown, and
 * EntityNotReferencedException when the group exists but has no link to that application.
 */
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Web.Api.Models;
using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;

namespace ServerService;

partial class Service
{
    public async Task<DeleteResult> DeleteApplicationGroupApplicationAsync(int id, int applicationId)
    {
        using var cx = GetDbNonProxyContext();

        // The group's Apps links are loaded eagerly with the group, so the in-memory search below
        // can find the link for applicationId.
        var applicationGroup = await cx.AppGroups.Include(a => a.Apps).Where(a => a.Id == id).FirstOrDefaultAsync();
        if (applicationGroup == null)
            throw new EntityNotFoundException(id, typeof(ApplicationGroupModel));

        var applicationGroupApp = applicationGroup.Apps.Where(a => a.AppId == applicationId).FirstOrDefault();
        if (applicationGroupApp == null)
            throw new EntityNotReferencedException<ApplicationModel, ApplicationGroupModel>(applicationId, id);

        // Only the link between this group and the application is removed; the App entity itself
        // is not touched here.
        applicationGroup.Apps.Remove(applicationGroupApp);
        await cx.SaveChangesAsync();

        return new DeleteResult();
    }
}
