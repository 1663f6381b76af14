/*
 * Asks TryRelease to release the license for the system id at index 1 on behalf of the calling
 * dispatcher and returns its boolean result; too few parameters raise invalid parameters.
 */
using System;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    public class LicenseReleaseOperation : IOperationBase
    {
        public LicenseReleaseOperation(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {

            try
            {
                if (HasOpParametersCount(1))
                {
                    RaiseStarted();

                    int systemId = GetParameterAt<int>(1);

                    bool result = Service.Current.TryRelease(Dispatcher, systemId);

                    // A false result is still reported as completed; only exceptions become
                    // failures.
                    RaiseCompleted(result);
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
