/*
 * Answers branch queries from a fixed in-memory list of two branch models rather than the
 * database. Both list overloads return the whole list, whatever filter or operator id is passed,
 * and the single lookup picks from the same list. Create and update return default results without
 * storing anything.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
namespace Gizmo.Server.Services.Repositories;

[Register(typeof(IBranchService))]
public sealed class BranchService : IBranchService
{
    private readonly IGizmoDbContextProviderConcrete _dbContextProvider;
    /// <summary>
    /// Backing data for every read. Ids 1 and 2 are the only ones GetAsync(int) can find.
    /// </summary>
    private readonly IEnumerable<BranchModel> _branches = new List<BranchModel>
    {
        new BranchModel {Name = "Kallithea", Id = 1},
        new BranchModel {Name = "Nea Smyrni", Id = 2},
    };
    private readonly System.Func<Branch, BranchModel> _entityMap = e => new BranchModel
    {
        Id = e.Id,
        Name = e.Name
    };

    public BranchService(
        IGizmoDbContextProviderConcrete dbContextProvider
        )
    {
        _dbContextProvider = dbContextProvider;
    }
    public Task<PagedList<BranchModel>> GetAsync(BranchFilter filter, CancellationToken cancellationToken = default)
    {
        return Task
            .FromResult(new PagedList<BranchModel>(_branches));
    }

    public Task<PagedList<BranchModel>> GetAsync(int operatorId, OpeatorBranchFilter filter, CancellationToken cancellationToken = default)
    {
        return Task
            .FromResult(new PagedList<BranchModel>(_branches));
    }

    public Task<BranchModel> GetAsync(int id, CancellationToken cancellationToken = default)
    {
        return Task
            .FromResult(_branches.Where(b => b.Id == id).Single());
    }
    public Task<CreateResult> CreateAsync(BranchModelCreate model, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(CreateResult.Default);
    }
    public Task<UpdateResult> UpdateAsync(BranchModelUpdate model, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(UpdateResult.Default);
    }
}
