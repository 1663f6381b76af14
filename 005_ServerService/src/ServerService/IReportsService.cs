using Gizmo.Web.Api.Model;
using ServerService.DTO;

namespace ServerService
{
    public interface IReportsService
    {
        /// <summary>
        /// Returns an untyped result for the given virtual payment stage.
        /// </summary>
        object AccountStatmentGet(StageVirtualPayment stageVirtualPayment);
        object ExecuteVoucherGenerate(int voucherQty, int userGroupId);
    }
}
