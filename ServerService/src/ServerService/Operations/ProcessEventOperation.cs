/*
 * Applies client state events to the calling host's properties. The event type at index 0 decides
 * which argument object is read from index 1 and which host property it sets. Maintenance changes
 * are also written to the service log with the host's name and number. The collected properties
 * are stored in one HostSetProperty call. Requests from an unknown host complete without changes,
 * and exceptions are reported through RaiseFailed.
 */
using System;
using System.Collections.Generic;
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;
using SharedLib.Configuration;
using SharedLib.Dispatcher;
using SharedLib.Logging;

namespace ServerService.Operations
{
    public class ProcessEventOperation : IOperationBase, IOperation
    {
        public ProcessEventOperation(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                if (HasOpParametersCount(1))
                {
                    RaiseStarted();

                    var host = Service.Current.HostComputerGet(Dispatcher);
                    // A null host skips all property updates but still reaches RaiseCompleted.
                    if (host != null)
                    {
                        // Each handled event adds exactly one entry, so at most one property is
                        // set per request.
                        var prop = new Dictionary<HostPropertyType, object>();
                        var evType = GetParameterAt<ClientEventTypes>(0);
                        // Event types without a case leave the dictionary empty, and
                        // HostSetProperty is still called with it.
                        switch (evType)
                        {
                            case ClientEventTypes.OnSecurityStateChange:
                                {
                                    var param = GetParameterAt<SecurityStateArgs>(1);
                                    prop.Add(HostPropertyType.IsSecurityEnabled, param.IsEnabled);
                                    break;
                                }
                            case ClientEventTypes.OnLockStateChange:
                                {
                                    var param = GetParameterAt<LockStateEventArgs>(1);
                                    prop.Add(HostPropertyType.IsLocked, param.IsLocked);
                                    break;
                                }
                            case ClientEventTypes.OnOutOfOrderStateChange:
                                {
                                    var param = GetParameterAt<OutOfOrderStateEventArgs>(1);
                                    prop.Add(HostPropertyType.IsOutOfOrder, param.IsOutOfOrder);
                                    break;
                                }
                            case ClientEventTypes.OnMaintenanceModeChange:
                                {
                                    var param = GetParameterAt<MaintenanceEventArgs>(1);
                                    prop.Add(HostPropertyType.IsMaintenance, param.IsEnabled);
                                    // For example, IsEnabled true produces the message "Host
                                    // entering maintenance mode."
                                    var action = param.IsEnabled ? "entering" : "exiting";

                                    // The log entry is timestamped with local time from
                                    // DateTime.Now.
                                    Service.Current.LogAdd($"Host {action} maintenance mode.",
                                        LogCategories.VALUE,
                                        EventTypes.Information,
                                        host.Name,
                                        host.Number,
                                        DateTime.Now,
                                        new ApplicationModule(true),
                                        null);
                                    break;
                                }
                        }

                        Service.Current.HostSetProperty(host.Id, prop);
                    }

                    RaiseCompleted();
                }
                else
                {
                    RaiseInvalidParams();
                }
            }
            catch (Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
