/*
 * Maps assets between the Asset entity and AssetModel and serves paged listing, lookup by id,
 * creation and update. Create and update first build the entity from the request, then open a
 * context and check that the referenced asset type exists and that a non-empty Barcode or
 * SmartCardUid is not already used by another asset, throwing EntityNotFoundException or
 * NonUniqueEntityValueException before anything is saved. Update writes the request over the
 * stored row without loading it.
 */
using Microsoft.EntityFrameworkCore;

using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using Gizmo.Web.Api.Models.Abstractions;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository
    {
        /// <summary>
        /// Copies fields one to one; the entity's SmartCardUID becomes the model's SmartCardUid.
        /// </summary>
        private static AssetModel AssetEntityToDTO(Asset asset)
        {
            AssetModel result = new()
            {
                Id = asset.Id
            };

            result.AssetTypeId = asset.AssetTypeId;
            result.Number = asset.Number;
            result.Tag = asset.Tag;
            result.SmartCardUid = asset.SmartCardUID;
            result.Barcode = asset.Barcode;
            result.SerialNumber = asset.SerialNumber;
            result.IsEnabled = asset.IsEnabled;

            return result;
        }

        private static Asset AssetDTOToEntity(IAssetModel asset)
        {
            Asset entity = new();

            // Only models carrying an id get it copied, so the entity can replace the stored row
            // with that key; other models leave Id unset.
            if(asset is IModelIntIdentifier modelIntIdentifier)
            {
                entity = new()
                {
                    Id = modelIntIdentifier.Id
                };
            }

            entity.AssetTypeId = asset.AssetTypeId;
            entity.Number = asset.Number;
            entity.Tag = asset.Tag;
            entity.SmartCardUID = asset.SmartCardUid;
            entity.Barcode = asset.Barcode;
            entity.SerialNumber = asset.SerialNumber;
            entity.IsEnabled = asset.IsEnabled;

            return entity;
        }

        public async Task<PagedList<AssetModel>> GetAssetsAsync(AssetsFilter filter)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                IQueryable<Asset> queryable = cx.Assets.AsQueryable();

                // No filtering is applied; the filter drives only PaginateAsync, whose page is
                // mapped one by one and whose cursors are copied unchanged.
                PagedList<Asset> pgdata = await queryable.PaginateAsync<Asset, AssetModel>(filter);

                List<AssetModel> data = new();
                foreach (Asset asset in pgdata.Data)
                {
                    data.Add(AssetEntityToDTO(asset));
                }

                PagedList<AssetModel> result = new(data)
                {
                    NextCursor = pgdata.NextCursor,
                    PrevCursor = pgdata.PrevCursor
                };
                return result;
            }
        }

        public async Task<AssetModel> GetAssetByIdAsync(int id)
        {
            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                Asset? user = await cx.Assets.Where(a => a.Id == id).FirstOrDefaultAsync();
                if (user is null)
                {
                    throw new EntityNotFoundException(id, typeof(AssetModel));
                }

                AssetModel result = AssetEntityToDTO(user);
                return result;
            }
        }

        public async Task<CreateResult> CreateAssetAsync(AssetModelCreate item)
        {
            Asset entity = AssetDTOToEntity(item);

            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                // The asset type is checked first, so a bad AssetTypeId fails with
                // EntityNotFoundException naming AssetTypeModel before the uniqueness checks run.
                bool exists = await cx.AssetTypes.Where(u => u.Id == item.AssetTypeId).AnyAsync();
                if (!exists)
                {
                    throw new EntityNotFoundException(item.AssetTypeId, typeof(AssetTypeModel));
                }

                // Uniqueness is checked only for non-empty values, so any number of assets may
                // have a null or empty Barcode or SmartCardUid.
                if (!string.IsNullOrEmpty(item.Barcode))
                {
                    exists = await cx.Assets.Where(u => u.Barcode == item.Barcode).AnyAsync();
                    if (exists)
                    {
                        throw new NonUniqueEntityValueException("Barcode", item.Barcode, typeof(AssetModelCreate));
                    }
                }

                if (!string.IsNullOrEmpty(item.SmartCardUid))
                {
                    exists = await cx.Assets.Where(u => u.SmartCardUID == item.SmartCardUid).AnyAsync();
                    if (exists)
                    {
                        throw new NonUniqueEntityValueException("SmartCardUid", item.SmartCardUid, typeof(AssetModelCreate));
                    }
                }

                cx.Assets.Add(entity);
                await cx.SaveChangesAsync();

                // Id is read after SaveChangesAsync, where a store-generated key is written back
                // to the entity.
                CreateResult result = new()
                {
                    Id = entity.Id
                };

                return result;
            }
        }

        public async Task<UpdateResult> UpdateAssetAsync(AssetModelUpdate item)
        {
            Asset entity = AssetDTOToEntity(item);

            using (DefaultDbContext cx = GetDbNonProxyContext())
            {
                bool exists = await cx.AssetTypes.Where(u => u.Id == item.AssetTypeId).AnyAsync();
                if (!exists)
                {
                    throw new EntityNotFoundException(item.AssetTypeId, typeof(AssetTypeModel));
                }

                if (!string.IsNullOrEmpty(item.Barcode))
                {
                    // The asset's own Id is excluded, so keeping its current Barcode is not a
                    // clash; e.g. asset 5 saving barcode X passes even though row 5 already holds
                    // X.
                    exists = await cx.Assets.Where(u => u.Barcode == item.Barcode && u.Id != item.Id).AnyAsync();
                    if (exists)
                    {
                        throw new NonUniqueEntityValueException("Barcode", item.Barcode, typeof(AssetModelUpdate));
                    }
                }

                if (!string.IsNullOrEmpty(item.SmartCardUid))
                {
                    exists = await cx.Assets.Where(u => u.SmartCardUID == item.SmartCardUid && u.Id != item.Id).AnyAsync();
                    if (exists)
                    {
                        throw new NonUniqueEntityValueException("SmartCardUid", item.SmartCardUid, typeof(AssetModelUpdate));
                    }
                }

                // The untracked entity is attached as Modified, so every mapped column is written
                // from the request, including values left at their default, without reading the
                // row first.
                cx.Entry(entity).State = Microsoft.EntityFrameworkCore.EntityState.Modified;

                await cx.SaveChangesAsync();

                UpdateResult result = new();
                return result;
            }
        }
    }
}
