/*
 * Serves operator records and the signed-in operator's own branches, registers, shifts and
 * password. Plain CRUD goes through the shared Service, while branch, register, shift and
 * operator-specific calls go to four injected services. The "current" routes read the operator
 * from CurrentUserId.Value and, where needed, the branch from CurrentBranchId.Value, both from the
 * base class, so they depend on the request having a current user. Several branch and register
 * endpoints are hidden from API description through ApiExplorerSettings.
 */
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Gizmo.Web.Api.Models;
namespace Gizmo.Server.Web.Api.Controllers.v2
{
    [ApiVersion("2.0")]
    [Route("api/v{version:apiVersion}/[controller]")]
    public class OperatorsController : SecuredControllerWithServiceBase, IOperatorsController
    {
        private readonly IBranchService _branchService;
        private readonly IRegisterService _registerService;
        private readonly IShiftService _shiftService;
        private readonly IUserOperatorService _userOperatorService;

        public OperatorsController(ServerService.Service service,
            IBranchService branchService,
            IRegisterService registerService,
            IShiftService shiftService,
            IUserOperatorService userOperatorService) :
            base(service)
        {
            _branchService = branchService;
            _registerService = registerService;
            _shiftService = shiftService;
            _userOperatorService = userOperatorService;
        }

        [HttpGet]
        public Task<PagedList<OperatorModel>> Get([FromQuery] OperatorsFilter filter)
        {
            return Service.GetOperatorsAsync(filter);
        }

        [HttpGet]
        [Route("{id:int}")]
        public Task<OperatorModel> GetById(int id)
        {
            // Passes default as the token, so this lookup is not cancelled with the request,
            // unlike Current below.
            return Service.GetOperatorByIdAsync(id, default);
        }

        [HttpPost]
        public Task<CreateResult> Create([FromBody] OperatorModelCreate item)
        {
            return Service.CreateOperatorAsync(item);
        }

        [HttpPut]
        public Task<UpdateResult> Update([FromBody] OperatorModelUpdate item)
        {
            return Service.UpdateOperatorAsync(item);
        }

        [HttpDelete]
        [Route("{id:int}")]
        public Task<DeleteResult> Delete(int id)
        {
            return Service.DeleteOperatorAsync(id);
        }

        [HttpGet]
        [Route("[action]")]
        public Task<OperatorModel> Current(CancellationToken cancellationToken)
        {
            // Performs the same lookup as GetById, but the id comes from the caller rather than
            // the route.
            return Service.GetOperatorByIdAsync(CurrentUserId.Value, cancellationToken);
        }

        [HttpGet]
        [Route("current/shift/options")]
        public async Task<ShiftOptionsModel> ShiftOptions(CancellationToken cancellationToken)
        {
            // Shift options for the caller are resolved through the operator service rather than
            // the shift service.
            var result = await _userOperatorService.ShiftOptionsAsync(CurrentUserId.Value, cancellationToken);
            return result;
        }

        [HttpGet]
        [Route("current/[action]")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<PagedList<BranchModel>> Branches([FromQuery] OpeatorBranchFilter filter, CancellationToken cancellationToken)
        {
            // The route resolves to current/Branches. The literal "current" cannot satisfy the int
            // constraint of the overload below, so GET .../Operators/current/Branches lands here
            // and .../Operators/7/Branches reaches the other overload with operatorId 7.
            var result = await _branchService.GetAsync(CurrentUserId.Value, filter, cancellationToken);
            return result;
        }

        [HttpGet]
        [Route("{operatorId:int}/[action]")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<PagedList<BranchModel>> Branches(int operatorId, [FromQuery] OpeatorBranchFilter filter, CancellationToken cancellationToken)
        {
            // Lists branches for an operator named in the route, filtered and paged like the
            // current-operator variant.
            var result = await _branchService.GetAsync(operatorId, filter, cancellationToken);
            return result;
        }

        // /current/branches/current
        [HttpGet]
        [Authorize("require-branch")]
        [Route("current/branches/current")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<BranchModel> BranchCurrent(CancellationToken cancellationToken = default)
        {
            // Carries the require-branch policy and takes the branch from CurrentBranchId.Value
            // rather than from the route.
            var result = await _branchService.GetAsync(CurrentBranchId.Value, cancellationToken);
            return result;
        }

        [HttpGet]
        [Route("current/branches/{branchId:int}/[action]")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<PagedList<RegisterModel>> Registers([FromRoute] int branchId, [FromQuery] OperatorRegisterFilter filter, CancellationToken cancellationToken)
        {
            // Passes the caller's id together with the branch id from the route, so both reach the
            // register service.
            var result = await _registerService.GetAsync(CurrentUserId.Value, branchId, filter, cancellationToken);
            return result;
        }

        [HttpGet]
        [Authorize("require-branch")]
        [Route("current/[action]")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<PagedList<RegisterModel>> Registers([FromQuery] OperatorRegisterFilter filter, CancellationToken cancellationToken)
        {
            // Gives the same listing as above, but the branch comes from CurrentBranchId. Like
            // BranchCurrent, this overload carries the require-branch policy, which the
            // route-branch overload does not.
            var result = await _registerService.GetAsync(CurrentUserId.Value, CurrentBranchId.Value, filter, cancellationToken);
            return result;
        }

        // /current/registers/current
        [HttpGet]
        [Route("current/registers/current")]
        [ApiExplorerSettings(IgnoreApi = true)]
        public async Task<RegisterModel> RegisterCurrent(CancellationToken cancellationToken)
        {
            // Unlike the other register calls, CurrentAsync receives no user or branch id, only
            // the cancellation token.
            var result = await _registerService.CurrentAsync(cancellationToken);
            return result;
        }

        [HttpPost]
        [Route("current/shift/start")]
        public async Task<CreateResult> Start([FromBody] ShiftStartModel startModel, CancellationToken  cancellationToken)
        {
            // Starts a shift for the caller. The POST to {operatorId}/shift/start below does the
            // same for an operator named in the route.
            var result = await _shiftService.StartAsync(CurrentUserId.Value, startModel, cancellationToken);
            return result;
        }

        [HttpPost]
        [Route("{operatorId:int}/shift/start")]
        public async Task<CreateResult> Start([FromRoute] int operatorId, [FromBody] ShiftStartModel startModel, CancellationToken cancellationToken)
        {
            var result = await _shiftService.StartAsync(operatorId, startModel, cancellationToken);
            return result;
        }

        [HttpPut]
        [Route("current/shift/active/lock")]
        public async Task<UpdateResult> Lock(CancellationToken cancellationToken)
        {
            // Lock, Unlock, Active, ActiveEnd and ActiveExpected all act on the caller's active
            // shift, keyed by CurrentUserId, and none of them takes an operator id.
            var result = await _shiftService.ActiveLockAsync(CurrentUserId.Value, cancellationToken);
            return result;
        }

        [HttpPut]
        [Route("current/shift/active/unlock")]
        public async Task<UpdateResult> Unlock(CancellationToken cancellationToken)
        {
            var result = await _shiftService.ActiveUnlockAsync(CurrentUserId.Value, cancellationToken);
            return result;
        }

        [HttpGet]
        [Route("current/shift/active")]
        public async Task<ActiveShiftModel> Active(CancellationToken cancellationToken)
        {
            var result = await _shiftService.ActiveAsync(CurrentUserId.Value, cancellationToken);
            return result;
        }

        [HttpPost]
        [Route("current/shift/active/end")]
        public async Task<UpdateResult> ActiveEnd([FromBody] ShiftEndModel endModel, CancellationToken cancellationToken)
        {
            // Ending the shift is a POST with a ShiftEndModel body, while lock and unlock are PUTs
            // with no body.
            var result = await _shiftService.ActiveEndAsync(CurrentUserId.Value, endModel, cancellationToken);
            return result;
        }

        [HttpGet]
        [Route("current/shift/active/expected")]
        public async Task<ShiftExpectedModel> ActiveExpected(CancellationToken cancellationToken)
        {
            var result = await _shiftService.ActiveExpectedAsync(CurrentUserId.Value, cancellationToken);
            return result;
        }

        [HttpPost]
        [Route("current/password")]
        public async Task<UpdateResult> Password([FromBody] OperatorPasswordUpdateModel model, CancellationToken cancellationToken)
        {
            // Changes only the caller's password; no route in this class takes another operator's
            // id for this.
            var result = await _userOperatorService.PasswordUpdateAsync(CurrentUserId.Value, model, cancellationToken);
            return result;
        }
    }
}
