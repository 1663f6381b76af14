/*
 * Stores a log message sent by a connected client. The LogMessage at parameter index 1 is
 * converted to a log entry, stamped with the calling host's name and number when the host is
 * known, and added to the service log; exceptions are reported through RaiseFailed.
 */
using System;
using Gizmo.DAL.Entities;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using SharedLib.Logging;

namespace ServerService.Operations
{
    public class AddLogMessageOperation : IOperationBase, IOperation
    {
        public AddLogMessageOperation(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                // At least two parameters are needed because the message is read from index 1;
                // fewer raises invalid parameters.
                if (Command.ParamsArray.Length >= 2)
                {
                    var msg = GetParameterAt<LogMessage>(1);
                    // A null message ends Execute without raising started, completed or failed.
                    if (msg != null)
                    {
                        RaiseStarted();

                        var host = Service.Current.HostComputerGet(Dispatcher);
                        var log = Service.Current.Convert(msg);
                        if (host != null)
                        {
                            log.Hostname = host.Name;
                            log.HostNumber = host.Number;
                        }
                        else
                        {
                            // With no known host, the entry keeps the hostname from the
                            // conversion, but its host number is cleared.
                            log.HostNumber = null;
                        }

                        Service.Current.LogAdd(log);
                        RaiseCompleted();
                    }
                }
                else
                {
                    RaiseInvalidParams();
                }
            }
            catch (Exception ex)
            {
                RaiseFailed(ex.ToString());
            }
        }
    }
}
