/*
 * Holds two proto-serialized client operations. One returns active usage session information for
 * the session user; the other returns the application entity container without any user check.
 * Both pass their result to RaiseCompletedWithParam and report exceptions through RaiseFailed.
 */
using System;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    /// <summary>
    /// ClientOpBase looks for this attribute when a state change carries a single object.
    /// </summary>
    [ProtoSerialize]
    class GetUsageSessionInfo : ClientOpBase
    {
        public GetUsageSessionInfo(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                if (!Service.Current.TryGetCurrentSessionUserId(Dispatcher, out int userId))
                {
                    ThrowAccessDenied();
                }

                var info = Service.Current.UsageSessionActiveInfoGet(userId);

                RaiseCompletedWithParam(info);
            }
            catch (Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }

    [ProtoSerialize]
    class AppContainerGetOp : ClientOpBase
    {
        public AppContainerGetOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                // No access check comes before this call, so the container goes to any calling
                // dispatcher.
                var result = Service.Current.AppEntityContainerGet();

                RaiseCompletedWithParam(result);
            }
            catch (Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
