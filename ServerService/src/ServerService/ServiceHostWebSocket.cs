/*
 * Applies a batch of host state updates from one event source to the stored hosts. It keeps the
 * session start time of the batch's last entry in ACTIVE_SESSION_START_TIME.
 */
using Gizmo.DAL.Entities;
using Gizmo.Server.Services.Repositories;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;

namespace ServerService
{
    public partial class Service
    {
        #region Public Methods
        public DateTime? ACTIVE_SESSION_START_TIME { get; private set; }


        public async Task UpdateHostStateAsync(IList<CtxState> state, int eventSource)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var hosts = await cx.Hosts.ToListAsync();

                // Updates are grouped by host and only the last one per host is kept: entries
                // (1,A), (2,B), (1,C) apply C to host 1 and B to host 2.
                foreach (var hostState in state.GroupBy(x => x.HostId, (hostId, hosts) => hosts.LastOrDefault()))
                {
                    var host = hosts.First(x => x.Id == hostState.HostId);
                    // A host last updated by another event source stops the update.
                    var lastOtherSource = hosts.Where(x => x.EventSource != 0 && x.EventSource != eventSource).FirstOrDefault();

                    // Returning here skips SaveChangesAsync, so none of this batch is written.
                    if (lastOtherSource != null) return;

                    host.State = hostState.State;
                    host.ActiveSessionId = hostState.AcitveSessionId;
                    host.ActiveSessionStartTime = hostState.ActieveSessionStartTime;
                    host.EventSource = eventSource;
                }

                var ACTIVE_HOST = state.LastOrDefault();
                ACTIVE_SESSION_START_TIME = ACTIVE_HOST.ActieveSessionStartTime;

                await cx.SaveChangesAsync(eventSource);
            }
        }
        #endregion
    }
}
