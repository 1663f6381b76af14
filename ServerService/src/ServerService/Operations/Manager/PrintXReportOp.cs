/*
 * Prints an X report for a manager command. It blocks on Service.PrintXReportAsync, completes with
 * no payload when that returns, and raises failure with any exception it throws.
 */
using ServerService;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations.Manager
{
    [ProtoSerialize]
    internal class PrintXReportOp : ManagerOpBase
    {
        public PrintXReportOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            try
            {
                Service.PrintXReportAsync().GetAwaiter().GetResult();

                RaiseCompleted();
            }
            catch (Exception ex)
            {
                RaiseFailed(ex);
            }
        }
    }
}
