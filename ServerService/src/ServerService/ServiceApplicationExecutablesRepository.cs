/*
 * Reads application executable records and their exception entries from the database. Each method
 * opens its own non-proxy context, loads the whole table into a list and disposes the context when
 * it returns.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Microsoft.EntityFrameworkCore;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository
    {
        public async Task<List<ApplicationExecutable>> GetApplicationExecutables()
        {
            using var cx = GetDbNonProxyContext();
            var entities = await cx.ApplicationExecutables.ToListAsync();

            return entities;
        }

        public async Task<List<ApplicationExecutableExceptionEntry>> GetApplicationExecutablesExceptions()
        {
            using var cx = GetDbNonProxyContext();
            var entities = await cx.ApplicationExecutablesExceptions.ToListAsync();

            return entities;
        }
    }
}
