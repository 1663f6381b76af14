using Microsoft.EntityFrameworkCore;

using Gizmo.DAL;
using Gizmo.Web.Api.Models;

namespace ServerService
{
    partial class Service
    {
        public async Task<ApplicationGroupModelImage?> GetApplicationGroupImageAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                // Only the Image column is projected, so the rest of the group row is not loaded.
                // The anonymous wrapper lets a missing group be told apart from a group with no
                // image.
                var group = await cx.AppGroups.Where(a => a.Id == id).Select(a => new { a.Image }).FirstOrDefaultAsync();
                if (group is null)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationGroupModel));
                }

                return new ApplicationGroupModelImage()
                {
                    Image = group.Image
                };
            }
        }

        public async Task<UpdateResult> UpdateApplicationGroupImageAsync(int id, ApplicationGroupModelImage image)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var group = await cx.AppGroups.Where(a => a.Id == id).FirstOrDefaultAsync();
                if (group is null)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationGroupModel));
                }

                // The stored image is replaced with what is given, and an empty image is stored as
                // empty.
                group.Image = image.Image;
                await cx.SaveChangesAsync();

                return new UpdateResult();
            }
        }
    }
}
