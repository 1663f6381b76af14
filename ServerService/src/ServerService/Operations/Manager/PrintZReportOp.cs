/*
 * Prints a Z report for a manager command. It calls the synchronous Service.PrintZReport,
 * completes with no payload, and raises failure with any exception.
 */
using ServerService;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager
{
    [ProtoSerialize]
    internal class PrintZReportOp : ManagerOpBase
    {
        public PrintZReportOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                Service.PrintZReport();

                RaiseCompleted();
            }
            catch (Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
