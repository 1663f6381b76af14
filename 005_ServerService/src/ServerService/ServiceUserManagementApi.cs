using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Web.Api.Models;
using Microsoft.EntityFrameworkCore;
using static Gizmo.DAL.ISpecification;

namespace ServerService
{
    public partial class Service
    {
    }
}
