/*
 * Handles manager commands for devices and device hosts. Each op reads its arguments from the
 * dispatched command, starting at index 1, and calls the matching asynchronous method on Service.
 * It blocks until that call finishes and then reports the outcome in one of three ways. If
 * TryGetParameterAt cannot supply a parameter, the op ends in RaiseInvalidParams. A successful
 * call ends in RaiseCompleted with the service result. Any exception from reading or from the
 * service ends in RaiseFailed, so it does not escape Execute.
 */
using Gizmo.Web.Api.Models;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager
{
    internal class DeviceGetOp : ManagerOpBase
    {
        public DeviceGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                if (TryGetParameterAt<DevicesFilter>(1, out var devicesFilter))
                {
                    // GetAwaiter().GetResult() blocks the dispatcher thread until the query task
                    // ends. On failure it rethrows the task's own exception rather than an
                    // AggregateException, so the catch below receives it unwrapped.
                    var result = this.Service.DeviceGetAsync(devicesFilter).GetAwaiter().GetResult();
                    this.RaiseCompleted(result);
                }
                else
                {

                    this.RaiseInvalidParams();
                }
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }

    internal class DeviceHostGetOp : ManagerOpBase
    {
        public DeviceHostGetOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                if (TryGetParameterAt<DeviceHostFilter>(1, out var deviceHostFilter))
                {
                    var result = this.Service.DeviceHostGetAsync(deviceHostFilter).GetAwaiter().GetResult();
                    this.RaiseCompleted(result);
                }
                else
                {

                    this.RaiseInvalidParams();
                }
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }

    internal class DeviceCreateOp : ManagerOpBase
    {
        public DeviceCreateOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                if (TryGetParameterAt<DeviceModelCreate>(1, out var deviceModelCreate))
                {
                    // Create and update use the same blocking pattern. The caller receives the
                    // service result, not the input model.
                    var result = this.Service.DeviceCreateAsync(deviceModelCreate).GetAwaiter().GetResult();

                    this.RaiseCompleted(result);
                }
                else
                {
                    this.RaiseInvalidParams();
                }
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }

    internal class DeviceUpdateOp : ManagerOpBase
    {
        public DeviceUpdateOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {
                if (TryGetParameterAt<DeviceModelUpdate>(1, out var deviceModelModify))
                {
                    var result = this.Service.DeviceUpdateAsync(deviceModelModify).GetAwaiter().GetResult();

                    this.RaiseCompleted(result);
                }
                else
                {
                    this.RaiseInvalidParams();
                }
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }

    internal class DeviceHostAddOp : ManagerOpBase
    {
        public DeviceHostAddOp(IDispatcherCommand cmd) : base(cmd) { }

        public override void Execute()
        {
            try
            {

                // The host id is read from index 1 and the device id from index 2. The first one
                // that is missing stops the op before the service is called, so a command carrying
                // only a host id adds nothing.
                if (!TryGetParameterAt<int>(1, out int hostId))
                {
                    this.RaiseInvalidParams();
                    return;
                }

                if (!TryGetParameterAt<int>(2, out int deviceId))
                {
                    this.RaiseInvalidParams();
                    return;
                }

                // Arguments go to the service in host, device order. For example, a command with 3
                // at index 1 and 12 at index 2 calls DeviceHostAddAsync(3, 12).
                var result = this.Service.DeviceHostAddAsync(hostId, deviceId).GetAwaiter().GetResult();
                this.RaiseCompleted(result);
            }
            catch (Exception e)
            {
                this.RaiseFailed(e);
            }
        }
    }
}
