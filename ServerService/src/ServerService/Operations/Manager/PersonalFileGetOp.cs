/*
 * Takes no parameters: fetches personal files from the service and completes with them; exceptions
 * leave Execute before completion.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class PersonalFileGetOp : ManagerOpBase
    {
        public PersonalFileGetOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            var lst = this.Service.PersonalFileGet();

            this.RaiseCompleted(lst);
        }
    }
}
