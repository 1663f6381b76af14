/*
 * Returns the group configuration the service resolves for the calling dispatcher and reports any
 * exception as a failure.
 */
using System;
using SharedLib.Configuration;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    public class GetGroupConfigurationOperation : IOperationBase
    {
        public GetGroupConfigurationOperation(SharedLib.Commands.IDispatcherCommand cmd) : base(cmd)
        {

        }

        public override void Execute()
        {
            try
            {
                RaiseStarted();

                // The dispatcher is passed through so the lookup is per caller; no request
                // parameter is read.
                GroupConfiguration config = Service.Current.GetGroupConfiguration(Dispatcher);
                RaiseCompleted(config);
            }
            catch (Exception ex)
            {
                RaiseFailed(ex);

            }
        }
    }
}
