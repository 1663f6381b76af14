using Gizmo.DAL.Entities;
using SharedLib.Dispatcher;

namespace ServerService
{
    public partial class Service
    {
        /// <summary>
        /// Brings the sessions of a client host that just connected in line with it; a client that
        /// connects has no user logged in yet.
        /// </summary>
        /// <param name="host">Connected host.</param>
        /// <param name="dispatcher">Dispatcher of the host connection.</param>
        private void OnProcessUserHostConnect(HostComputer host, IMessageDispatcher dispatcher)
        {
            OnProcessUserHostConnect(host.Id, false, true, null);
        }

        /// <summary>
        /// Marks the active session of a client host that lost its connection as interrupted.
        /// </summary>
        /// <param name="host">Disconnected host.</param>
        /// <param name="dispatcher">Dispatcher of the closed connection.</param>
        private void OnProcessUserHostDisconnect(HostComputer host, IMessageDispatcher dispatcher)
        {
            ClearUserHostConnections(host.Id);
        }
    }
}
