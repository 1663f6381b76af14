using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.DTO;
using Gizmo.DAL.Entities;
using Gizmo.DAL.Filters;
using Gizmo.Server.Services;
using Gizmo.Web.Api.Models;
using System.Data.Entity;
using static Gizmo.DAL.ISpecification;

namespace ServerService
{
    public partial class Service
    {
    }
}
