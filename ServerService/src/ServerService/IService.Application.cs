/*
 * Deletes an application and reads or replaces its image, each call in its own context from
 * GetDbNonProxyContext and throwing EntityNotFoundException, naming ApplicationModel, when no
 * application has the given id.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository
    {
        public async Task<DeleteResult> DeleteApplicationAsync(int id)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                bool exists = await cx.Applications.AnyAsync(a => a.Id == id);
                if (!exists)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationModel));
                }

                // A stub holding only the key is attached as Deleted, so the delete runs without
                // loading the row; the existence check above is what turns a missing id into
                // EntityNotFoundException.
                cx.Entry(new App() { Id = id }).State = Microsoft.EntityFrameworkCore.EntityState.Deleted;

                await cx.SaveChangesAsync();

                DeleteResult result = new();

                return result;
            }
        }

        public async Task<ApplicationModelImage> GetApplicationImageAsync(int id)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                var application = await cx.Applications.Include(a => a.Image).Where(a => a.Id == id).FirstOrDefaultAsync();
                if (application is null)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationModel));
                }

                // Image is null both when no image row is linked and when the linked row holds
                // none.
                var result = new ApplicationModelImage()
                {
                    Image = application.Image?.Image
                };

                return result;
            }
        }

        public async Task<UpdateResult> UpdateApplicationImageAsync(int id, ApplicationModelImage applicationImage)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                var application = await cx.Applications.Include(a => a.Image).Where(a => a.Id == id).FirstOrDefaultAsync();
                if (application is null)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationModel));
                }

                // An application without an image row gets a new one, which the save inserts and
                // links because the application is tracked; otherwise the existing row is
                // overwritten.
                application.Image ??= new AppImage();
                application.Image.Image = applicationImage.Image;

                await cx.SaveChangesAsync();

                UpdateResult result = new();
                return result;
            }
        }
    }
}
