/*
 * Contract for creating, reading, updating and deleting products, with no cancellation tokens on
 * any member.
 */
using Gizmo.Web.Api.Models;
using System.Threading.Tasks;

namespace Gizmo.Server.Services.Repositories
{
    public interface IProductsService
    {
        Task<PagedList<ProductModel>> GetProductsAsync(ProductsFilter filter);

        /// <summary>
        /// Unlike the paged read, the single-product read also takes ModelFilterOptions.
        /// </summary>
        Task<ProductModel> GetProductByIdAsync(int id, ModelFilterOptions options);

        Task<CreateResult> CreateProductAsync(ProductModelCreate item);

        Task<UpdateResult> UpdateProductAsync(ProductModelUpdate item);

        Task<DeleteResult> DeleteProductAsync(int id);

    }
}
