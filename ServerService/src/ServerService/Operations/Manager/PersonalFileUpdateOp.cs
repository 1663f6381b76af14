/*
 * Passes the PersonalFile from command parameter 1 to the service's PersonalFileUpdate and
 * completes without a payload; exceptions propagate out of Execute.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class PersonalFileUpdateOp : ManagerHostOpBase
    {
        public PersonalFileUpdateOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            var obj = this.GetParameterAt<PersonalFile>(1);

            this.Service.PersonalFileUpdate(obj);

            this.RaiseCompleted();
        }
    }
}
