/*
 * Records application usage statistics for the current thread's user on the calling host. The
 * action at index 0 picks the case. A start record resolves the application id from the executable
 * id, converts the span to decimal and stores one statistic row with host, user, executable and
 * start time. Stop records and unknown actions are refused, and any exception becomes a failure.
 */
using Gizmo.DAL.Entities;
using SharedLib.Commands;
using SharedLib.Dispatcher;
using System;

namespace ServerService.Operations
{
    public class AppStatOp : IOperationBase, IOperation
    {
        public AppStatOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {

            try
            {
                if (HasOpParametersCount(3))
                {
                    RaiseStarted();

                    var mgmt = GetParameterAt<ApplicationManagement>(0);
                    var appId = 0;
                    var appExeId = 0;
                    // The host is looked up before the user check and its Id is read directly, so
                    // a null host ends in the catch below.
                    var host = Service.Current.HostComputerGet(Dispatcher);
                    var hostId = host.Id;
                    // The user id comes from the current thread rather than the dispatcher
                    // session; with no user, ThrowAccessDenied is called.
                    if (Service.Current.TryGetCurrentThreadUserId(out int? userId))
                    {
                        switch (mgmt)
                        {
                            case ApplicationManagement.RecordStart:
                                {
                                    appExeId = GetParameterAt<int>(1);
                                    // The client does not send the application id; it is derived
                                    // from the executable id.
                                    appId = Service.Current.AppIdGetByExe(appExeId);
                                    var span = GetParameterAt<double>(3);
                                    var startTime = GetParameterAt<DateTime>(4);
                                    // userId.Value is only read inside the branch where the
                                    // try-get succeeded.
                                    var a = new AppStat { HostId = hostId, Span = (decimal)span, UserId = userId.Value, AppExeId = appExeId, StartTime = startTime, AppId = appId };
                                    Service.Current.AppStatAdd(a);
                                    RaiseCompleted();
                                    break;
                                }
                            case ApplicationManagement.RecordStop:
                                {
                                    throw new NotSupportedException();
                                }
                            default:
                                RaiseInvalidParams();
                                break;
                        }
                    }
                    else
                    {
                        ThrowAccessDenied();
                    }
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
