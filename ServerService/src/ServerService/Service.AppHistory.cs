/*
 * Returns logged application runs from a given time onward that have a recorded duration, each
 * with its executable's file details and product name. The whole query, including both lookups,
 * runs in the database through Entity Framework Core and is read into a list asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Gizmo.DAL.Entities;
using Microsoft.EntityFrameworkCore;
using ServerService.Reporting.Reports.Applications;

namespace ServerService;

public partial class Service
{
    /// <summary>
    /// The start date is inclusive, and entries without a duration are filtered out, which the
    /// projection relies on when it reads Duration.Value.
    /// </summary>
    public async Task<List<ExecutableExecutionInfoDTO>> GetAppHistory(DateTime startDate)
    {
        var context = this.GetDbContext();
        // Executable is null when no executable row matches the entry.
        return await context
            .Set<ExecutableExecutionInfo>()
            .Where(logEntry => logEntry.Timestamp >= startDate && logEntry.Duration.HasValue)
            .Select(logEntry => new ExecutableExecutionInfoDTO()
            {
                Id = logEntry.Id,
                Duration = logEntry.Duration.Value,
                Executable = context.Set<Gizmo.DAL.Entities.ApplicationExecutable>().Where(f => f.Id == logEntry.ApplicationExecutableId).Select(f => new ExecutableExtendedInfoDTO { Id = f.Id, ExeName = f.Filename, ExecutableFullPath = f.Path, FileDescription = f.FileDescription, LegalCopyright = f.LegalCopyright }).SingleOrDefault(),
                AliasName = context.Set<Gizmo.DAL.Entities.Product>().SingleOrDefault(f => f.Id == logEntry.ProductId)!.Name!,
                Timestamp = logEntry.Timestamp
            }).ToListAsync();
    }
}
