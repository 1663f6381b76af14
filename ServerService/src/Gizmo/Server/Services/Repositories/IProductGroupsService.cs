/*
 * Contract for creating, reading, updating and deleting product groups; reads are paged by filter
 * or single by id, and no member takes a cancellation token.
 */
using Gizmo.Web.Api.Models;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IProductGroupsService
	{
        Task<PagedList<ProductGroupModel>> GetProductGroupsAsync(ProductGroupsFilter filter);
        Task<ProductGroupModel> GetProductGroupByIdAsync(int id);
        Task<CreateResult> CreateProductGroupAsync(ProductGroupModelCreate item);
        Task<UpdateResult> UpdateProductGroupAsync(ProductGroupModelUpdate item);
        Task<DeleteResult> DeleteProductGroupAsync(int id);

    }
}
