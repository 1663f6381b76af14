using SharedLib.Dispatcher;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace ServerService
{
    public partial class Service
    {
        /// <summary>
        /// Completes a client logout started by a user move: the previous host loses the user's share and principal.
        /// </summary>
        /// <param name="task">Client logout operation.</param>
        /// <param name="state">User id and dispatcher of the previous host.</param>
        private void LogoutTaskCompletedHandler(Task task, object state)
        {
            var userDispatcher = (KeyValuePair<int, IMessageDispatcher>)state;
            UserShareRemove(userDispatcher.Key, userDispatcher.Value);
            userDispatcher.Value.SetPrincipal(null);
            if (task.IsFaulted)
                TraceException(task.Exception);
        }

        /// <summary>
        /// Completes a client login started by a user move.
        /// </summary>
        /// <param name="task">Client login operation.</param>
        private void LoginTaskCompletedHandler(Task task)
        {
            if (task.IsFaulted)
                TraceException(task.Exception);
        }
    }
}
