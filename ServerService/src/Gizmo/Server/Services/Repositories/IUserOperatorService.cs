/*
 * Contract for an operator's shift options read and a password update from an
 * OperatorPasswordUpdateModel, both keyed by id.
 */
using Gizmo.Web.Api.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IUserOperatorService
    {
        Task<ShiftOptionsModel> ShiftOptionsAsync(int id, CancellationToken cancellationToken = default);

        Task<UpdateResult> PasswordUpdateAsync(int id, OperatorPasswordUpdateModel model, CancellationToken cancellationToken = default);
    }
}
