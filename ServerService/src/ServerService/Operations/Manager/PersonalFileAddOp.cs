/*
 * Adds the PersonalFile at command parameter 1 through the service and completes with its Id, read
 * after PersonalFileAdd returns; exceptions are not caught.
 */
using Gizmo.DAL.Entities;
using SharedLib;
using SharedLib.Commands;

namespace ServerService.Operations.Manager
{
    class PersonalFileAddOp : ManagerHostOpBase
    {
        public PersonalFileAddOp(IDispatcherCommand cmd) : base(cmd)
        {
        }

        public override void Execute()
        {
            this.RaiseStarted();

            var obj = this.GetParameterAt<PersonalFile>(1);

            this.Service.PersonalFileAdd(obj);

            this.RaiseCompleted(obj.Id);
        }
    }
}
