/*
 * Memberless interface here; Service implements it.
 */
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Model;
using System.Collections.Generic;

namespace ServerService
{
    public interface ISettingsService
    {
    }
}
