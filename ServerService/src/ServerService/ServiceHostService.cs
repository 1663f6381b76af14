/*
 * Reads and stores client version records. Reading maps the first ClientVersion row into a
 * VersionInfo model. Creating copies a VersionInfo into a new ClientVersionEntity and, when an
 * uploaded file is given, stores its bytes as an attached file on that entity before a single
 * save.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace ServerService
{
    public partial class Service : IHostService
    {

        #region Client Server Version Info

        /// <summary>
        /// Only the first row the query returns is used; with an empty ClientVersion table null
        /// is returned.
        /// </summary>
        public async Task<Gizmo.Web.Api.Models.VersionInfo> GetClientVersionInfoAsync()
        {
            using var cx = GetDbNonProxyContext();
            // No ordering is applied, so which row comes first is left to the database.
            var entities = await cx.ClientVersion.AsNoTracking().ToListAsync();
            var entity = entities.FirstOrDefault();
            if (entity == null)
                return null;
            // A record without a creation time reports the current time as its version date.
            var versionInfo = new Gizmo.Web.Api.Models.VersionInfo {
                AchiveName = entity.AchiveName,
                FullName = entity.FullName,
                VersionDate = entity.CreatedTime.GetValueOrDefault(DateTime.Now),
                VersionNumber = entity.VersionNumber,
                VersionDescription = entity.VersionDescription
            };
            return versionInfo;
        }

        public async Task<Gizmo.Web.Api.Models.VersionInfo> CreateClientVersionInfoAsync(Gizmo.Web.Api.Models.VersionInfo dtoEntity, IFormFile file)
        {
            using var cx = GetDbNonProxyContext();
            var entity = new Gizmo.DAL.Entities.ClientVersionEntity {
                AchiveName = dtoEntity.AchiveName,
                FullName = dtoEntity.FullName,
                VersionNumber = dtoEntity.VersionNumber,
                VersionDescription = dtoEntity.VersionDescription,
                CreatedTime = dtoEntity.VersionDate
            };

            if (file != null)
            {
                // The buffer is sized from the upload's reported length, so Size and Data agree
                // for a fully read file.
                var data = new byte[file.Length];
                // A single Read is not promised to fill the whole buffer, so reading repeats
                // until the buffer is full or the stream ends.
                using (var stream = file.OpenReadStream())
                {
                    int offset = 0, read;
                    while (offset < data.Length && (read = stream.Read(data, offset, data.Length - offset)) > 0)
                        offset += read;
                }
                // An upload that has no content type is stored with a zip archive type.
                entity.File = new AttachedFileEntity { 
                    Name = file.FileName, 
                    ContentType = file.ContentType ?? "application/x-zip-compressed", 
                    CreatedTime = DateTime.Now, 
                    CreatedUser = null, 
                    Size = file.Length, 
                    Data = data 
                };
            }

            await cx.ClientVersion.AddAsync(entity);
            await cx.SaveChangesAsync();
            // The caller's model is returned as given; no values generated by the database are
            // copied back into it.
            return dtoEntity;
        }

        #endregion
    }
}
