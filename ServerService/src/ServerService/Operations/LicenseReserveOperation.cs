/*
 * Reserves a license for the system id at index 1 on behalf of the calling dispatcher and returns
 * both the success flag and the reservation that TryReserve produced.
 */
using IntegrationLib;
using SharedLib;
using System;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    public class LicenseReserveOperation : IOperationBase
    {
        public LicenseReserveOperation(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {

            try
            {
                if (HasOpParametersCount(1))
                {
                    RaiseStarted();

                    var systemId = GetParameterAt<int>(1);
                    bool result  = Service.Current.TryReserve(systemId, Dispatcher, out LicenseReservation reservation);

                    // The reservation is sent even when the result is false; it then holds
                    // whatever TryReserve left in the out value.
                    RaiseCompleted(result, reservation);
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
