/*
 * Calls the service's PersonalFileGetDependentApp with the file id from command parameter 1 and
 * completes with whatever it returns; exceptions are not caught and leave Execute.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class PersonalFileGetDependentAppOp : ManagerOpBase
    {
        public PersonalFileGetDependentAppOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            int fileId = this.GetParameterAt<int>(1);

            var lst = this.Service.PersonalFileGetDependentApp(fileId);

            this.RaiseCompleted(lst);
        }
    }
}
