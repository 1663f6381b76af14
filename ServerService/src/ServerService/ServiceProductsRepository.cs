/*
 * Returns the image attached to a product or product category by id. Include loads the image in
 * the same query, and null comes back both when the entity does not exist and when it has no
 * image.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace ServerService
{
    public partial class Service : IProductsRepository
    {
        public async Task<AttachedFileEntity> GetProductImage(int entityId)
        {
            AttachedFileEntity file = null;

            using var cx = GetDbNonProxyContext();
            var entity = await cx.Products.Include(x => x.Image).FirstOrDefaultAsync(x => x.Id == entityId);

            // A missing product leaves file null instead of throwing.
            if (entity != null)
                file = entity.Image;
            
            return file;
        }

        public async Task<AttachedFileEntity> GetProductCategoryImage(int entityId)
        {
            AttachedFileEntity file = null;

            using var cx = GetDbNonProxyContext();
            var entity = await cx.ProductCategories.Include(x => x.Image).FirstOrDefaultAsync(x => x.Id == entityId);
            if (entity != null)
                file = entity.Image;
 
            return file;
        }
    }
}
