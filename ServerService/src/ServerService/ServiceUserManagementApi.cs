using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services;
using Gizmo.Web.Api.Models;
using Microsoft.EntityFrameworkCore;

namespace ServerService
{
    public partial class Service
    {
    }
}
