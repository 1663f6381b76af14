using Gizmo.DAL.Contexts;

using Microsoft.EntityFrameworkCore;

namespace ServerService
{
    public partial class Service
    {
        /// <summary>
        /// The name of the licence a report filter names by id or name; null when none matches.
        /// </summary>
        private string FromLicenseCode(string licenseCode)
        {
            if (string.IsNullOrWhiteSpace(licenseCode))
                return null;

            using var cx = GetDbNonProxyContext();
            int.TryParse(licenseCode, out int licenseId);
            return cx.Licenses.Where(x => x.Id == licenseId || x.Name == licenseCode).Select(x => x.Name).FirstOrDefault();
        }

        /// <summary>
        /// Application use per host (executions and time) within the periods given as pairs of start and end ticks;
        /// all hosts when none is selected, all time when no period is given.
        /// </summary>
        private async Task<List<object>> GetAppOperationHostReport(List<int> hostIds, List<object> startDateTicks, List<object> endDateTicks)
        {
            using var cx = GetDbNonProxyContext();

            var stats = cx.AppStats.AsQueryable();
            if (hostIds?.Count > 0)
                stats = stats.Where(x => hostIds.Contains(x.HostId));

            var periods = Enumerable.Range(0, Math.Min(startDateTicks?.Count ?? 0, endDateTicks?.Count ?? 0))
                .Select(i => (From: new DateTime(System.Convert.ToInt64(startDateTicks[i])), To: new DateTime(System.Convert.ToInt64(endDateTicks[i]))))
                .ToList();

            var rows = await stats.Select(x => new { x.HostId, x.StartTime, x.TotalExecutions, x.TotalSpan }).ToListAsync();
            var hosts = await cx.Hosts.ToDictionaryAsync(x => x.Id, x => x.Name);

            return rows.Where(x => periods.Count == 0 || periods.Any(p => x.StartTime >= p.From && x.StartTime <= p.To))
                .GroupBy(x => x.HostId)
                .Select(g => (object)new
                {
                    HostId = g.Key,
                    HostName = hosts.TryGetValue(g.Key, out var name) ? name : null,
                    Executions = g.Sum(x => x.TotalExecutions),
                    Span = g.Sum(x => x.TotalSpan ?? 0)
                })
                .ToList();
        }
    }
}
