/*
 * Returns the user agreements that match a filter decoded from position 1, as produced by the user
 * agreements service.
 */
using Gizmo.Server.Services.Repositories;
using Microsoft.Extensions.DependencyInjection;
using SharedLib.Commands;
using SharedLib.Dispatcher;

namespace ServerService.Operations
{
    [MessagePackSerialize]
    class UserAgreementGetOp : ClientOpBase
    {
        public UserAgreementGetOp(IDispatcherCommand cmd)
            : base(cmd)
        { }

        public override void Execute()
        {
            try
            {
                // A filter that can't be decoded ends the op with an invalid "filters" report
                // before the service is resolved.
                if (!this.MessagePackTryReadObject<Gizmo.Web.Api.Models.UserAgreementsFilter>(1, out var filters))
                {
                    RaiseInvalidParams("filters");
                    return;
                }

                var userAgreementsService = this.GetRequiredService<UserAgreementsService>();
                var result = userAgreementsService.GetUserAgreementsAsync(filters).GetAwaiter().GetResult();

                RaiseCompletedWithParam(result);
            }
            catch
            {
                // Exceptions end as a failure with no exception passed.
                RaiseFailed();
            }
        }
    }
}
