/*
 * Server-side data access for applications, their images and executables, links, usage stats,
 * ratings and personal files. Each method opens its own short-lived database context and disposes
 * it before returning. Queries are materialized with ToList or FirstOrDefault inside the using
 * block, so results outlive the context, and each write method calls SaveChanges once. Image
 * hashes are computed with SHA1 and kept in two memory caches keyed by entity id, so repeated hash
 * requests skip the database. Removing an app deletes its group relations and executables in the
 * same save, then calls AppShareRemove after the context is closed.
 */
using System.Collections.Generic;
using SharedLib;
using System.Linq;
using Gizmo.DAL;
using Gizmo.DAL.Entities;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;

namespace ServerService
{
    public partial class Service: IApplicationExecutablesRepository
    {
        /// <summary>
        /// The group relations and executables are marked for removal together with the app, so a
        /// single SaveChanges deletes all of them.
        /// </summary>
        public void AppRemove(int entityId)
        {
            using (var context = GetDbNonProxyContext())
            {
                // The app is loaded first because Remove needs the entity instance rather than
                // just its id.
                var app = context.DemandFind<App>(entityId);
                //Remove group relations
                var groupApps = context.AppGroupApp.Where(x => x.AppId == entityId);
                context.AppGroupApp.RemoveRange(groupApps);
                //Remove executables

                var appExes = context.AppExes.Where(x => x.AppId == entityId);
                
                context.AppExes.RemoveRange(appExes);

                //Remove the app itself
                context.Applications.Remove(app);

                context.SaveChanges();
            }

            // This runs outside the using block, after SaveChanges has returned; if saving throws,
            // the share cleanup is never reached.
            AppShareRemove(entityId);
        }

        public AppImage AppGetImage(int entityId)
        {
            using (var context = GetDbNonProxyContext())
            {
                // The loaded app is only used as an existence check. The image row is then looked
                // up by the same id, and Find yields null when the app has no image.
                var app = context.DemandFind<App>(entityId);
                var aii = context.AppImage.Find(entityId);
                return aii;
            }
        }
        public byte[] AppGetImageArray(int entityId)
        {
            using (var context = GetDbNonProxyContext())
            {
                // Only the Image column is projected, so the result is null when no image row
                // exists for the id.
                return context.AppImage
                    .Where(image => image.Id == entityId)
                    .Select(image => image.Image).FirstOrDefault();
            }
        }
        public byte[] AppImageHashGet(int entityId)
        {
            // The factory runs only on a cache miss for this id. A null result is stored too, so
            // an app without an image is remembered and not queried again on the next call.
            return _appImageHashCache.GetOrCreate(entityId, entry =>
            {
                using (var context = GetDbNonProxyContext())
                {
                    var image = context.AppImage
                        .Where(image => image.Id == entityId)
                        .Select(image => image.Image).FirstOrDefault();

                    if (image != null)
                    {
                        using var sha1 = SHA1.Create();
                        // SHA1 produces a 20-byte digest whatever the image size, which is what
                        // callers compare instead of the full image.
                        var hash = sha1.ComputeHash(image);
                        entry.SetValue(hash);
                        return hash;
                    }
                    entry.SetValue(null);
                    return null;
                }
            });

        }

        public AppExeImage AppExeGetImage(int entityId)
        {
            using (var context = GetDbNonProxyContext())
            {
                var app = context.DemandFind<AppExe>(entityId);
                var image = context.AppExeImage.Find(entityId);
                return image;
            }
        }
        public byte[] AppExeGetImageArray(int entityId)
        {
            using (var context = GetDbNonProxyContext())
            {
                return context.AppExeImage
                    .Where(image => image.Id == entityId)
                    .Select(image => image.Image).FirstOrDefault();
            }
        }

        public byte[] AppExeImageHashGet(int entityId)
        {
            // This uses a separate cache from the app image hashes, so an executable and an app
            // that share the same numeric id never overwrite each other's hash.
            return _appExeImageHashCache.GetOrCreate(entityId, entry =>
            {
                using (var context = GetDbNonProxyContext())
                {
                    var image = context.AppExeImage
                        .Where(image => image.Id == entityId)
                        .Select(image => image.Image).FirstOrDefault();

                    if (image != null)
                    {
                        using var sha1 = SHA1.Create();
                        var hash = sha1.ComputeHash(image);
                        entry.SetValue(hash);
                        return hash;
                    }
                    entry.SetValue(null);
                    return null;
                }
            });
        }

        public int AppIdGetByExe(int entityId)
        {
            // Unlike its neighbours, this method uses GetDbContext rather than the non-proxy
            // context.
            using (var context = GetDbContext())
            {
                var appExe = context.DemandFind<AppExe>(entityId);
                // AppId is nullable; an executable with no app yields 0.
                return appExe.AppId ?? 0;
            }
        }


        #region Links

        public IEnumerable<AppLink> AppLinkGet(int entityId)
        {
            using (var context = GetDbNonProxyContext())
            {
                return context.AppLinks.AsNoTracking().Where(link => link.AppId == entityId)
                    .ToList();
            }
        }

        public IEnumerable<AppStat> AppStatGet()
        {
            using (var context = GetDbNonProxyContext())
            {
                return context.AppStats.AsNoTracking().ToList();
            }
        }

        public IEnumerable<AppStat> AppStatGet(IEnumerable<Filter> filter)
        {
            using (var context = GetDbNonProxyContext())
            {
                // Compiling turns the expression into a delegate, so Where binds to the in-memory
                // LINQ overload. Every AppStat row is read and the filter is applied on the
                // server, not in SQL.
                var serializedFunc = filter.GetExpression<AppStat>().Compile();
                // Unlike the rating query below, the filter list is also handed to ToResultSet
                // rather than ending with a plain ToList.
                return context.AppStats.AsNoTracking().Where(serializedFunc).ToResultSet(filter);
            }
        }

        public void AppStatAdd(AppStat entity)
        {
            ThrowIfEntityNull(entity);

            using (var context = GetDbNonProxyContext())
            {
                context.AppStats.Add(entity);
                context.SaveChanges();
            }
        }

        public IEnumerable<AppRating> AppRatingGet()
        {
            using (var context = GetDbNonProxyContext())
            {
                return context.AppRatings.AsNoTracking().ToList();
            }
        }

        public IEnumerable<AppRating> AppRatingGet(IEnumerable<Filter> filter)
        {
            // The same in-memory filtering applies here: all ratings are loaded before the
            // compiled predicate runs.
            var serializedFunc = filter.GetExpression<AppRating>().Compile();
            using (var context = GetDbNonProxyContext())
            {
                return context.AppRatings.AsNoTracking().Where(serializedFunc).ToList();
            }
        }

        public void AppRatingAdd(AppRating entity)
        {
            ThrowIfEntityNull(entity);

            using (var context = GetDbNonProxyContext())
            {
                // A rating is keyed by the pair (AppId, UserId). For example, if user 5 has
                // already rated app 3, the existing row gets the new Value; otherwise the passed
                // entity itself is inserted.
                var exists = context.AppRatings.Find(entity.AppId, entity.UserId);
                var state = exists != null ? EntityState.Modified : EntityState.Added;
                if(exists!=null)
                {
                    exists.Value = entity.Value;
                }
                else
                {
                    exists = entity;
                }
                // The date is refreshed in both branches, so an updated rating carries the time of
                // its latest change.
                exists.Date = InternalDate.Now;
                // The state is set explicitly, so the same save line handles both the insert and
                // the update.
                context.Entry(exists).State = state;
                context.SaveChanges();
            }
        }

        #endregion

        #region PersonalFiles

        public IEnumerable<PersonalFile> PersonalFileGet()
        {
            using (var context = GetDbNonProxyContext())
            {
                // The list is sorted by Name before it is returned.
                return context.PersonalFiles.AsNoTracking().OrderBy(x => x.Name).ToList();
            }
        }

        public PersonalFile PersonalFileGet(int entityId)
        {
            using (var context = GetDbNonProxyContext())
            {
                // This returns null for an unknown id, whereas removal and the dependent-app
                // lookup go through DemandFind.
                return context.PersonalFiles.Find(entityId);
            }
        }

        public void PersonalFileAdd(PersonalFile entity)
        {
            ThrowIfEntityNull(entity);
            using (var context = GetDbNonProxyContext())
            {
                context.PersonalFiles.Add(entity);
                context.SaveChanges();
            }
        }
        public void PersonalFileUpdate(PersonalFile entity)
        {
            ThrowIfEntityNull(entity);
            using (var context = GetDbNonProxyContext())
            {
                // Attaching and then marking the entity Modified overwrites every column with the
                // passed values, without reloading the stored row first.
                context.PersonalFiles.Attach(entity);
                context.Entry(entity).State = Microsoft.EntityFrameworkCore.EntityState.Modified;
                context.SaveChanges();
            }
        }
        public void PersonalFileRemove(int entityId)
        {
            using (var context = GetDbNonProxyContext())
            {
                var pf = context.DemandFind<PersonalFile>(entityId);
                context.PersonalFiles.Remove(pf);
                context.SaveChanges();
            }
        }

        public IEnumerable<App> PersonalFileGetDependentApp(int entityId)
        {
            using (var context = GetDbNonProxyContext())
            {
                // The result is discarded; the call only checks that the personal file exists
                // before the query runs.
                context.DemandFind<PersonalFile>(entityId);
                // Each link leads through its executable to the owning app. Distinct collapses an
                // app that uses the file from two executables into one entry, and the result is
                // ordered by Title.
                return context.AppExePersonalFiles
                    .AsNoTracking()
                    .Where(x => x.PersonalFileId == entityId).Select(y => y.AppExe.App).Distinct().OrderBy(x => x.Title).ToList();
            }
        }

        public IEnumerable<AppExePersonalFile> AppExePersonalFileGet(int entityId)
        {
            using (var context = GetDbNonProxyContext())
            {
                // Include loads each linked PersonalFile in the same query, so callers can read it
                // after the context is disposed.
                return context.AppExePersonalFiles
                    .Include(exePuf => exePuf.PersonalFile)
                    .AsNoTracking()
                    .Where(exePuf => exePuf.AppExeId == entityId).ToList();
            }
        }

        #endregion
    }
}
