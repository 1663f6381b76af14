/*
 * Reads and writes operator data, creating a non-proxy database context for each call and
 * disposing it at the end. ShiftOptionsAsync reads one operator's shift options and throws when no
 * operator matches. PasswordUpdateAsync checks that the operator exists, hashes the new password
 * with a fresh salt, and inserts or updates the credential row that shares the operator's id.
 */
using Microsoft.EntityFrameworkCore;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Microsoft.Extensions.DependencyInjection;
using E = Gizmo.DAL.Entities;
using M = Gizmo.Web.Api.Models;

namespace Gizmo.Server.Services.Repositories;

[Register(typeof(IUserOperatorService))]
public sealed class UserOperatorService : IUserOperatorService
{
	private readonly IGizmoDbContextProviderConcrete _dbContextProvider;

	public UserOperatorService(IGizmoDbContextProviderConcrete dbContextProvider)
	{
		_dbContextProvider = dbContextProvider;
	}

	public async Task<M.ShiftOptionsModel> ShiftOptionsAsync(int id, CancellationToken cancellationToken = default)
	{
		using var dbContext = _dbContextProvider.GetDbNonProxyContext();
		var result = await dbContext.UsersOperator
			.Where(e => e.Id == id)
			.Select(e => (SharedLib.ShiftOption?)e.ShiftOptions)
			.SingleOrDefaultAsync(cancellationToken) ?? throw new EntityNotFoundException(id, typeof(M.OperatorModel));
		return new M.ShiftOptionsModel
		{
			Options = result
		};
	}

	public async Task<M.UpdateResult> PasswordUpdateAsync(int id, M.OperatorPasswordUpdateModel model, CancellationToken cancellationToken = default)
	{
		using var dbContext = _dbContextProvider.GetDbNonProxyContext();
		_ = await dbContext.DemandFindAsync<E.UserOperator, M.OperatorModel>(id, cancellationToken);
		byte[] salt = dbContext.GetNewSalt();
		byte[] password = dbContext.GetHashedPassword(model.Password, salt);
		var credential = new E.UserCredential
		{
			Password = password,
			Salt = salt,
			Id = id
		};
		// This lookup decides whether the attached credential is saved as an update or an insert;
		// setting Added supersedes the modified flags set below.
		bool exists = await dbContext.Credentials
			.Where(e => e.Id == id)
			.AnyAsync(cancellationToken);
		dbContext.Credentials.Attach(credential);
		dbContext.Entry(credential).Property(e => e.Password).IsModified = true;
		dbContext.Entry(credential).Property(e => e.Salt).IsModified = true;
		dbContext.Entry(credential).State = exists
			? Microsoft.EntityFrameworkCore.EntityState.Modified
			: Microsoft.EntityFrameworkCore.EntityState.Added;
		await dbContext.SaveChangesAsync(cancellationToken);
		return M.UpdateResult.Default;
	}
}
