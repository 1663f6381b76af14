/*
 * Implements the repository operations for executable licenses, CD images, executable images and
 * application groups on top of Entity Framework Core. Every method opens its own context through
 * GetDbNonProxyContext inside a using block, so no tracked entity outlives a call, and each call
 * ends in at most one SaveChangesAsync. Reads load the parent row, throw EntityNotFoundException
 * when it is absent, and map entities to API models. Writes load or attach the target, set fields,
 * save, and return an empty or Id-bearing result. The second partial part holds two private
 * mapping helpers that the group methods use to convert between AppGroup and its models.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Services;
using Gizmo.Web.Api.Models;
using Microsoft.EntityFrameworkCore;

namespace ServerService
{

    public partial class Service : IApplicationExecutablesRepository, IProductsRepository
    {
        /// <summary>
        /// Looks up the link row by the pair of executable id and license id from the model. Only
        /// UseOrder is changed, so a request cannot move a license to another executable. Example:
        /// {ApplicationExecutableId 3, LicenseId 7, UseOrder 2} sets the order of the row linking 3
        /// and 7 to 2.
        /// </summary>
        public async Task<UpdateResult> UpdateApplicationExecutableLicenseAsync(ApplicationExecutableLicenseModelUpdate license)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var entity = await cx.AppExeLicense.Where(a => a.AppExeId == license.ApplicationExecutableId && a.LicenseId == license.LicenseId).FirstOrDefaultAsync();

                if (entity == null)
                {
                    throw new EntityNotFoundException(license.LicenseId ,typeof(ApplicationExecutableLicenseModel));
                }

                entity.UseOrder = license.UseOrder;
                await cx.SaveChangesAsync();
                return new UpdateResult();
            }
                
        }

        /// <summary>
        /// Removes a license from an executable through the executable's loaded Licenses
        /// collection. The executable must exist and must reference that license, and these two
        /// failures raise different exceptions.
        /// </summary>
        public async Task<DeleteResult> DeleteApplicationExecutableLicenseAsync(int id, int licenseId)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var applicationExecutable = await cx.AppExes.Include(a => a.Licenses).Where(a => a.Id == id).FirstOrDefaultAsync();
                if (applicationExecutable == null)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationExecutableModel));
                }

                // This search runs in memory over the collection pulled in by Include, so no
                // second query is issued.
                var applicationLicense = applicationExecutable.Licenses.Where(a => a.LicenseId == licenseId).FirstOrDefault();

                if (applicationLicense == null)
                {
                    // A licenseId that is not among this executable's links ends here, and the
                    // exception reports both ids.
                    throw new EntityNotReferencedException<ApplicationLicenseModel, ApplicationExecutableModel>(licenseId, id);
                }
                applicationExecutable.Licenses.Remove(applicationLicense);
                await cx.SaveChangesAsync();

                return new DeleteResult()!;
            }
        }

        /// <summary>
        /// Returns the executable's CD images as models. An executable with none yields an empty
        /// sequence, while an unknown id throws.
        /// </summary>
        public async Task<IEnumerable<ApplicationExecutableCdImageModel>> GetApplicationExecutableCdImagesAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var applicationExecutable = await cx.AppExes.Include(a => a.AppExeCdImages).Where(a => a.Id == id).FirstOrDefaultAsync();
                if (applicationExecutable == null)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationExecutableModel));
                }

                // The projection runs over the collection already loaded by Include, so it still
                // works after the context is disposed. The sequence is lazy and is only evaluated
                // when the caller enumerates it.
                var cdImages = from applicationExecutableCdImage in applicationExecutable.AppExeCdImages
                               select new ApplicationExecutableCdImageModel() { Id = applicationExecutableCdImage.Id, 
                                                                                Guid = applicationExecutableCdImage.Guid,
                                                                                Path = applicationExecutableCdImage.Path,
                                                                                MountOptions = applicationExecutableCdImage.MountOptions,
                                                                                DeviceId = applicationExecutableCdImage.DeviceId,
                                                                                CheckExitCode = applicationExecutableCdImage.CheckExitCode};
                return cdImages;
            }
        }

        /// <summary>
        /// Creates a CD image for an existing executable. The Guid is always generated here and
        /// never taken from the request.
        /// </summary>
        public async Task<CreateResult> CreateApplicationExecutableCdImageAsync(int id, ApplicationExecutableCdImageModelCreate cdImage)
        {

            using (var cx = GetDbNonProxyContext())
            {
                var applicationExecutable = await cx.AppExes.Where(a => a.Id == id).FirstOrDefaultAsync();
                if (applicationExecutable == null)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationExecutableModel));
                }

                var applicationExecutableCdImageEntity = new Gizmo.DAL.Entities.AppExeCdImage();

                applicationExecutableCdImageEntity.Guid = Guid.NewGuid();
                applicationExecutableCdImageEntity.AppExeId = id;
                applicationExecutableCdImageEntity.Path = cdImage.Path;
                applicationExecutableCdImageEntity.MountOptions = cdImage.MountOptions;
                applicationExecutableCdImageEntity.DeviceId = cdImage.DeviceId;
                applicationExecutableCdImageEntity.CheckExitCode = cdImage.CheckExitCode;


                applicationExecutable.AppExeCdImages.Add(applicationExecutableCdImageEntity);

                await cx.SaveChangesAsync();

                // Id is filled in by the save, so it can only be read after SaveChangesAsync.
                return new CreateResult() { Id = applicationExecutableCdImageEntity.Id };
            }
        }

        /// <summary>
        /// Finds the CD image by both its own id and the executable id from the model. A pair that
        /// does not match gives EntityNotFoundException rather than editing another executable's
        /// image.
        /// </summary>
        public async Task<UpdateResult> UpdateApplicationExecutableCdImageAsync(ApplicationExecutableCdImageModelUpdate cdImage)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var applicationExecutableCdImage = await cx.AppExeCdImages.Where(a => a. AppExeId == cdImage.ApplicationExecutableId && a.Id == cdImage.Id).FirstOrDefaultAsync();
                if (applicationExecutableCdImage == null)
                {
                    throw new EntityNotFoundException(cdImage.Id, typeof(ApplicationExecutableCdImageModel));
                }

                
                    applicationExecutableCdImage.Id = cdImage.Id;
                    applicationExecutableCdImage.Path = cdImage.Path;
                    applicationExecutableCdImage.MountOptions = cdImage.MountOptions;
                    applicationExecutableCdImage.DeviceId = cdImage.DeviceId;
                    applicationExecutableCdImage.CheckExitCode = cdImage.CheckExitCode;
                    // Marks Guid as unchanged so the save never rewrites the identifier assigned
                    // at creation.
                    cx.Entry(applicationExecutableCdImage).Property(a => a.Guid).IsModified = false;

                await cx.SaveChangesAsync();
                return new UpdateResult();
            }
        }

        /// <summary>
        /// Removes a CD image only when it belongs to executable id. The same cdImageId under
        /// another executable counts as not found.
        /// </summary>
        public async Task<DeleteResult> DeleteApplicationExecutableCdImageAsync(int id, int cdImageId)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var applicationExecutableCdImage = await cx.AppExeCdImages.Where(a => a.AppExeId == id && a.Id == cdImageId).FirstOrDefaultAsync();
                if (applicationExecutableCdImage == null)
                {
                    throw new EntityNotFoundException(cdImageId, typeof(ApplicationExecutableCdImageModel));
                }

                cx.AppExeCdImages.Remove(applicationExecutableCdImage);

                await cx.SaveChangesAsync();
                return new DeleteResult();
            }

        }

        /// <summary>
        /// Includes the image row so its Image value can be copied. When the executable has no
        /// image, the returned model has a null Image instead of raising an error.
        /// </summary>
        public async Task<ApplicationExecutableModelImage?> GetApplicationExecutableImageAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var applicationExecutable = await cx.AppExes.Include(a => a.Image).Where(a => a.Id == id).FirstOrDefaultAsync();
                if (applicationExecutable == null)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationExecutableModel));
                }


                var image = new ApplicationExecutableModelImage() { Image = applicationExecutable.Image?.Image };

                return image;
            }
        }

        /// <summary>
        /// Works as an upsert: an executable without an image row gets a new AppExeImage attached,
        /// otherwise the existing one is overwritten. The Include is what loads the existing image
        /// row for the null check below.
        /// </summary>
        public async Task<UpdateResult> UpdateApplicationExecutableImageAsync(int id, ApplicationExecutableModelImage image)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var applicationExecutable = await cx.AppExes.Include(a => a.Image).Where(a => a.Id == id).FirstOrDefaultAsync();
                if (applicationExecutable == null)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationExecutableModel));
                }

                if (applicationExecutable.Image == null)
                {
                    applicationExecutable.Image = new Gizmo.DAL.Entities.AppExeImage();
                }

                // A null Image in the request is stored as is.
                applicationExecutable.Image.Image = image.Image;


                await cx.SaveChangesAsync();
                return new UpdateResult();
            }
        }
    }

    public partial class Service
    {

        /// <summary>
        /// Copies only Id, Guid and Name. The Apps collection is not mapped into the model.
        /// </summary>
        private static ApplicationGroupModel ApplicationGroupEntityToDTO(Gizmo.DAL.Entities.AppGroup group)
        {

            var result = new ApplicationGroupModel()
            {
                Id = group.Id,
                Guid = group.Guid,
                Name = group.Name
            };


            return result;
        }

        /// <summary>
        /// Builds a detached AppGroup from a create or update model. Id is copied only when the
        /// model also implements IModelIntIdentifier, otherwise it stays at its default. Guid is
        /// never set here and is left to the caller.
        /// </summary>
        private static Gizmo.DAL.Entities.AppGroup ApplicationGroupDTOToEntity(Gizmo.Web.Api.Models.Abstractions.IApplicationGroupModel group)
        {
            var result = new Gizmo.DAL.Entities.AppGroup();
            if (group is Gizmo.Web.Api.Models.Abstractions.IModelIntIdentifier id)
            {
                result.Id = id.Id;
            }
            result.Name = group.Name;

            return result;
        }

        /// <summary>
        /// Pages the group query with PaginateAsync using the filter's paging settings, then maps
        /// each returned entity and copies the cursors onto a new PagedList. Example: GroupName
        /// "lab" keeps groups whose names contain "lab", such as "lab-2" or "main lab".
        /// </summary>
        public async Task<PagedList<ApplicationGroupModel>> GetApplicationGroupsAsync(ApplicationGroupsFilter filter)
        {
            using (var context = GetDbNonProxyContext())
            {
                var items = context.AppGroups.AsQueryable();

                // A null or empty GroupName means no name filter, so every group is paged.
                if (!string.IsNullOrEmpty(filter.GroupName))
                {
                    items = items.Where(a => a.Name.Contains(filter.GroupName));
                }

                var result = await items.PaginateAsync<Gizmo.DAL.Entities.AppGroup, ApplicationGroupModel>(filter);

                var data = new List<ApplicationGroupModel>();

                foreach (var group in result.Data)
                {
                    data.Add(ApplicationGroupEntityToDTO(group));
                }

                var pagedResult = new PagedList<ApplicationGroupModel>(data) { PrevCursor = result.PrevCursor, NextCursor = result.NextCursor };

                return pagedResult;
            }
        }

        /// <summary>
        /// An unknown id throws EntityNotFoundException rather than returning null.
        /// </summary>
        public async Task<ApplicationGroupModel> GetApplicationGroupByIdAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var appGroupModel = await cx.AppGroups.Where(a => a.Id == id).FirstOrDefaultAsync();
                if (appGroupModel == null)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationGroupModel));
                }
                return ApplicationGroupEntityToDTO(appGroupModel);
            }
        }

        /// <summary>
        /// The Guid is generated here because the DTO mapping never sets it. The new Id is
        /// available only after SaveChangesAsync.
        /// </summary>
        public async Task<CreateResult> CreateApplicationGroupAsync(ApplicationGroupModelCreate item)
        {
            var entity = ApplicationGroupDTOToEntity(item);
            entity.Guid = Guid.NewGuid();

            using (var cx = GetDbNonProxyContext())
            {
                cx.AppGroups.Add(entity);
                cx.Entry(entity).Property(a => a.Guid).IsModified = false;
                await cx.SaveChangesAsync();
                return new CreateResult() { Id = entity.Id };
            }
        }

        /// <summary>
        /// Updates without loading the row first. The detached entity built from the model is
        /// attached as Modified, so the save writes this entity's values directly. Unlike delete,
        /// no existence check is made before saving.
        /// </summary>
        public async Task<UpdateResult> UpdateApplicationGroupAsync(ApplicationGroupModelUpdate item)
        {
            var entity = ApplicationGroupDTOToEntity(item);

            using (var cx = GetDbNonProxyContext())
            {

                cx.Entry(entity).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                // Excluding Guid keeps the identifier assigned at creation, since the mapping
                // leaves it empty on this entity.
                cx.Entry(entity).Property(a => a.Guid).IsModified = false;

                await cx.SaveChangesAsync();
                return new UpdateResult();
            }
        }

        /// <summary>
        /// Checks existence with AnyAsync, then deletes through a stub entity holding only the Id,
        /// so the full row is never loaded.
        /// </summary>
        public async Task<DeleteResult> DeleteApplicationGroupAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var exist = await cx.AppGroups.Where(a => a.Id == id).AnyAsync();
                if (!exist)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationGroupModel));
                }

                cx.Entry(new Gizmo.DAL.Entities.AppGroup() { Id = id }).State = Microsoft.EntityFrameworkCore.EntityState.Deleted;
                await cx.SaveChangesAsync();

                return new DeleteResult();
            }
        }

        /// <summary>
        /// Lists a group's application links as pairs of group id and application id. A group with
        /// no applications gives an empty sequence.
        /// </summary>
        public async Task<IEnumerable<ApplicationGroupApplicationModel>> GetApplicationGroupApplicationsAsync(int id)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var applicationGroup = await cx.AppGroups.Include(a => a.Apps).Where(a => a.Id == id).FirstOrDefaultAsync();
                if (applicationGroup == null)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationGroupModel));
                }

                var apps = from app in applicationGroup.Apps
                           select new ApplicationGroupApplicationModel() { ApplicationGroupId = app.AppGroupId, ApplicationId = app.AppId };
                return apps;
            }
        }

        /// <summary>
        /// Links an application to a group after confirming that the group exists and does not
        /// already contain that application. Example: if group 5 already lists application 12,
        /// posting ApplicationId 12 to group 5 throws EntityAlreadyReferencedException and nothing
        /// is saved.
        /// </summary>
        public async Task<CreateResult> CreateApplicationGroupApplicationAsync(int id, ApplicationGroupApplicationModelCreate applicationGroupApplication)
        {
            using (var cx = GetDbNonProxyContext())
            {
                var applicationGroup = await cx.AppGroups.Include(a => a.Apps).Where(a => a.Id == id).FirstOrDefaultAsync();
                if (applicationGroup == null)
                {
                    throw new EntityNotFoundException(id, typeof(ApplicationGroupModel));
                }

                // This duplicate check runs in memory over the Apps collection loaded by Include.
                if (applicationGroup.Apps.Where(a => a.AppId == applicationGroupApplication.ApplicationId).Count() > 0)
                {
                    throw new EntityAlreadyReferencedException<ApplicationModel, ApplicationGroupModel>(applicationGroupApplication.ApplicationId, id);
                }

                var applicationGroupApplicationEntity = new Gizmo.DAL.Entities.AppGroupApp();
                applicationGroupApplicationEntity.AppGroupId = id;
                applicationGroupApplicationEntity.AppId = applicationGroupApplication.ApplicationId;


                applicationGroup.Apps.Add(applicationGroupApplicationEntity);

                await cx.SaveChangesAsync();

                // The result's Id is the linked application's id, not a separate key for the link.
                return new CreateResult() { Id = applicationGroupApplicationEntity.AppId };
            }
        }
    }
}
