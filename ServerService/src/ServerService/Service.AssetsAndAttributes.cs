/*
 * Implements the asset, asset type, attribute and billing profile data operations of the Service
 * partial class on top of Entity Framework Core. Each public method opens its own non-proxy
 * context with GetDbNonProxyContext and disposes it before returning. Private helpers convert
 * between entities and web API models. List methods build a query from optional filter fields,
 * page it with PaginateAsync, then map each entity and copy the cursors into a new PagedList.
 * Deletes check that the row exists and then attach a stub marked Deleted, while updates attach a
 * mapped entity marked Modified.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Exceptions;
using Gizmo.Server.Services;
using Gizmo.Server.Services.Repositories;
using Gizmo.Web.Api.Models;
using Gizmo.Web.Api.Models.Abstractions;
using Serilog;
using SharedLib;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Attribute = Gizmo.DAL.Entities.Attribute;
using IAssetTypeModel = Gizmo.Web.Api.Models.Abstractions.IAssetTypeModel;
using IAttributeModel = Gizmo.Web.Api.Models.Abstractions.IAttributeModel;

namespace ServerService
{
    public partial class Service : IApplicationExecutablesRepository, IProductsRepository, Microsoft.Extensions.Hosting.IHostedService, IGizmoService, IHostService, IGizmoServiceLog, ILicenseManagmentService, IConfigurableService,
        IUserService, IGizmoDbContextProvider, IReportsService, IBackupService, ISettingsService, IDBRepository, IGizmoDbContextProviderConcrete, IEventSource, IClientEventMessageProcessorService, IDatabaseLogService, 
        IDatabaseTransactionsService
    {
        /// <summary>
        /// Removes an asset by key. It throws EntityNotFoundException when no asset has this id,
        /// and EntityInUseException while the asset has an active transaction.
        /// </summary>
        public async Task<DeleteResult> DeleteAssetAsync(int id)
        {
            using var cx = GetDbNonProxyContext();

            if (!await cx.Assets.Where(a => a.Id == id).AnyAsync())
            {
                throw new EntityNotFoundException(id, typeof(AssetModel));
            }

            // An asset counts as checked out while one of its transactions has IsActive set. If
            // more than one active transaction matched, SingleOrDefaultAsync would throw
            // InvalidOperationException before the in-use exception is reached.
            if (await cx.AssetTransactions.Where(a => a.AssetId == id && a.IsActive).SingleOrDefaultAsync() != null)
            {
                throw new EntityInUseException<AssetModel>(id, "Cannot delete an asset that is checked out.");
            }

            // Attaching a stub that carries only the key and marking it Deleted lets
            // SaveChangesAsync delete by primary key without loading the row first.
            cx.Entry(new Asset() { Id = id }).State = Microsoft.EntityFrameworkCore.EntityState.Deleted;

            await cx.SaveChangesAsync();

            return new DeleteResult();
        }

        /// <summary>
        /// The check-out operator is read from CreatedById and the date from CreatedTime, so the
        /// transaction's creator and creation time stand for the check-out.
        /// </summary>
        private AssetTransactionModel AssetTransactionEntityToDTO(AssetTransaction assetTransaction)
        {
            var dto = new AssetTransactionModel
            {
                Id = assetTransaction.Id,
                Date = assetTransaction.CreatedTime,
                AssetTypeId = assetTransaction.AssetTypeId,
                AssetId = assetTransaction.AssetId,
                IsActive = assetTransaction.IsActive,
                CheckInOperatorId = assetTransaction.CheckedInById,
                CheckInTime = assetTransaction.CheckInTime,
                CheckOutOperatorId = assetTransaction.CreatedById,
                ShiftId = assetTransaction.ShiftId,
                RegisterId = assetTransaction.RegisterId
            };

            return dto;
        }

        /// <summary>
        /// Each filter field is optional and adds one Where clause, so the set fields are combined
        /// with AND. With no field set, every transaction is paged.
        /// </summary>
        public async Task<PagedList<AssetTransactionModel>> GetAssetTransactionsAsync(AssetTransactionsFilter filter)
        {
            using var cx = GetDbNonProxyContext();

            var query = cx.AssetTransactions.AsQueryable();

            if (filter.DateFrom.HasValue)
            {
                // Both date bounds are inclusive. With DateFrom and DateTo both set, rows whose
                // CreatedTime lies anywhere in that closed range are returned.
                query = query.Where(a => a.CreatedTime >= filter.DateFrom.Value);
            }

            if (filter.DateTo.HasValue)
            {
                query = query.Where(a => a.CreatedTime <= filter.DateTo.Value);
            }

            if (filter.UserId.HasValue)
            {
                query = query.Where(a => a.UserId == filter.UserId.Value);
            }

            if (filter.IsActive.HasValue)
            {
                query = query.Where(a => a.IsActive == filter.IsActive.Value);
            }

            // Paging runs on the filtered query. The page's Data still holds entities, which the
            // loop below maps one by one, and only the cursors are carried over to the result.
            var dataList = await query.PaginateAsync<AssetTransaction, AssetTransactionModel>(filter);

            var modelList = new List<AssetTransactionModel>();

            foreach (var a in dataList.Data)
            {
                modelList.Add(AssetTransactionEntityToDTO(a));
            }

            var result = new PagedList<AssetTransactionModel>(modelList)
            {
                PrevCursor = dataList.PrevCursor,
                NextCursor = dataList.NextCursor
            };

            return result;
        }

        /// <summary>
        /// Returns the mapped transaction or throws EntityNotFoundException when the key does not
        /// exist.
        /// </summary>
        public async Task<AssetTransactionModel> GetAssetTransactionByIdAsync(int id)
        {
            using var cx = GetDbNonProxyContext();

            var query = cx.AssetTransactions.Where(a => a.Id == id);

            var entity = await query.FirstOrDefaultAsync();

            if (entity == null)
            {
                throw new EntityNotFoundException(id, typeof(AssetTransactionModel));
            }

            var model = AssetTransactionEntityToDTO(entity);
            return model;
        }

        /// <summary>
        /// Copies only Id, Name and Description.
        /// </summary>
        private static AssetTypeModel AssetTypeEntityToDTO(AssetType assetType)
        {
            var dto = new AssetTypeModel
            {
                Id = assetType.Id,
                Name = assetType.Name,
                Description = assetType.Description,
            };

            return dto;
        }

        /// <summary>
        /// The Id is copied only when the model implements IModelIntIdentifier. Otherwise it stays
        /// at its default of 0, which is what an insert through Add expects.
        /// </summary>
        private static AssetType AssetTypeDTOToEntity(IAssetTypeModel assetType)
        {
            var entity = new AssetType();

            if (assetType is IModelIntIdentifier identifier)
            {
                entity.Id = identifier.Id;
            }

            entity.Name = assetType.Name;
            entity.Description = assetType.Description;

            return entity;
        }

        /// <summary>
        /// Pages asset types, optionally narrowed by a name substring.
        /// </summary>
        public async Task<PagedList<AssetTypeModel>> GetAssetTypesAsync(AssetTypesFilter filter)
        {
            using var cx = GetDbNonProxyContext();

            var query = cx.AssetTypes.AsQueryable();

            // A null or empty AssetTypeName applies no name filter. Otherwise Contains becomes a
            // substring match inside the database query.
            if (!string.IsNullOrEmpty(filter.AssetTypeName))
            {
                query = query.Where(a => a.Name.Contains(filter.AssetTypeName));
            }

            var dataList = await query.PaginateAsync<AssetType, AssetTypeModel>(filter);

            var modelList = new List<AssetTypeModel>();

            foreach (var a in dataList.Data)
            {
                modelList.Add(AssetTypeEntityToDTO(a));
            }

            var result = new PagedList<AssetTypeModel>(modelList)
            {
                PrevCursor = dataList.PrevCursor,
                NextCursor = dataList.NextCursor
            };

            return result;
        }

        /// <summary>
        /// Throws EntityNotFoundException when no asset type has this id.
        /// </summary>
        public async Task<AssetTypeModel> GetAssetTypeByIdAsync(int id)
        {
            using var cx = GetDbNonProxyContext();

            var query = cx.AssetTypes.Where(a => a.Id == id);

            var entity = await query.FirstOrDefaultAsync();

            if (entity == null)
            {
                throw new EntityNotFoundException(id, typeof(AssetTypeModel));
            }

            var model = AssetTypeEntityToDTO(entity);
            return model;
        }

        /// <summary>
        /// The model is mapped before the context is opened. After SaveChangesAsync, the entity's
        /// Id holds the key the database generated, and that key is returned.
        /// </summary>
        public async Task<CreateResult> CreateAssetTypeAsync(AssetTypeModelCreate item)
        {
            var entity = AssetTypeDTOToEntity(item);
            using (var cx = GetDbNonProxyContext())
            {
                cx.AssetTypes.Add(entity);
                await cx.SaveChangesAsync();

                return new CreateResult { Id = entity.Id };
            }
        }

        /// <summary>
        /// The model's Id chooses the row to overwrite.
        /// </summary>
        public async Task<UpdateResult> UpdateAssetTypeAsync(AssetTypeModelUpdate item)
        {
            var entity = AssetTypeDTOToEntity(item);
            using (var cx = GetDbNonProxyContext())
            {
                // Marking the whole entity Modified writes every mapped property, not only changed
                // ones. If no row has this Id, SaveChangesAsync affects zero rows and throws
                // DbUpdateConcurrencyException.
                cx.Entry(entity).State = Microsoft.EntityFrameworkCore.EntityState.Modified;

                await cx.SaveChangesAsync();

                return new UpdateResult();
            }
        }

        /// <summary>
        /// Same existence check and stub delete as DeleteAssetAsync, without any in-use check.
        /// </summary>
        public async Task<DeleteResult> DeleteAssetTypeAsync(int id)
        {
            using var cx = GetDbNonProxyContext();

            if (!await cx.AssetTypes.Where(a => a.Id == id).AnyAsync())
            {
                throw new EntityNotFoundException(id, typeof(AssetTypeModel));
            }

            cx.Entry(new AssetType() { Id = id }).State = Microsoft.EntityFrameworkCore.EntityState.Deleted;

            await cx.SaveChangesAsync();

            return new DeleteResult();
        }

        /// <summary>
        /// Copies Id, Name and FriendlyName.
        /// </summary>
        private static AttributeModel AttributeEntityToDTO(Attribute attribute)
        {
            var dto = new AttributeModel
            {
                Id = attribute.Id,
                Name = attribute.Name,
                FriendlyName = attribute.FriendlyName
            };

            return dto;
        }

        /// <summary>
        /// As with asset types, the Id is set only for models that implement IModelIntIdentifier.
        /// </summary>
        private static Attribute AttributeDTOToEntity(IAttributeModel attribute)
        {
            var entity = new Attribute();

            if (attribute is IModelIntIdentifier identifier)
            {
                entity.Id = identifier.Id;
            }

            entity.Name = attribute.Name;
            entity.FriendlyName = attribute.FriendlyName;

            return entity;
        }

        /// <summary>
        /// Pages attributes. A null or empty AttributeName leaves the query unfiltered, and
        /// otherwise it keeps names containing that text.
        /// </summary>
        public async Task<PagedList<AttributeModel>> GetAttributesAsync(AttributesFilter filter)
        {
            using var cx = GetDbNonProxyContext();

            var query = cx.Attributes.AsQueryable();

            if (!string.IsNullOrEmpty(filter.AttributeName))
            {
                query = query.Where(a => a.Name.Contains(filter.AttributeName));
            }

            var dataList = await query.PaginateAsync<Attribute, AttributeModel>(filter);

            var modelList = new List<AttributeModel>();

            foreach (var a in dataList.Data)
            {
                modelList.Add(AttributeEntityToDTO(a));
            }

            var result = new PagedList<AttributeModel>(modelList)
            {
                PrevCursor = dataList.PrevCursor,
                NextCursor = dataList.NextCursor
            };

            return result;
        }

        /// <summary>
        /// Throws EntityNotFoundException when no attribute has this id.
        /// </summary>
        public async Task<AttributeModel> GetAttributeByIdAsync(int id)
        {
            using var cx = GetDbNonProxyContext();

            var query = cx.Attributes.Where(a => a.Id == id);

            var entity = await query.FirstOrDefaultAsync();

            if (entity == null)
            {
                throw new EntityNotFoundException(id, typeof(AttributeModel));
            }

            var model = AttributeEntityToDTO(entity);
            return model;
        }

        /// <summary>
        /// Returns the database-generated key that SaveChangesAsync writes back into the entity.
        /// </summary>
        public async Task<CreateResult> CreateAttributeAsync(AttributeModelCreate item)
        {
            var entity = AttributeDTOToEntity(item);
            using (var cx = GetDbNonProxyContext())
            {
                cx.Attributes.Add(entity);
                await cx.SaveChangesAsync();

                return new CreateResult { Id = entity.Id };
            }
        }

        /// <summary>
        /// Overwrites all mapped columns of the attribute named by the model's Id.
        /// </summary>
        public async Task<UpdateResult> UpdateAttributeAsync(AttributeModelUpdate item)
        {
            var entity = AttributeDTOToEntity(item);
            using (var cx = GetDbNonProxyContext())
            {
                cx.Entry(entity).State = Microsoft.EntityFrameworkCore.EntityState.Modified;

                await cx.SaveChangesAsync();

                return new UpdateResult();
            }
        }

        /// <summary>
        /// Checks existence, then deletes by key through a Deleted stub.
        /// </summary>
        public async Task<DeleteResult> DeleteAttributeAsync(int id)
        {
            using var cx = GetDbNonProxyContext();

            if (!await cx.Attributes.Where(a => a.Id == id).AnyAsync())
            {
                throw new EntityNotFoundException(id, typeof(AttributeModel));
            }

            cx.Entry(new Attribute() { Id = id }).State = Microsoft.EntityFrameworkCore.EntityState.Deleted;

            await cx.SaveChangesAsync();

            return new DeleteResult();
        }

        /// <summary>
        /// Builds a billing profile model with its default rate and, when includeRates is true, its
        /// other rates. Rates are read only from the BillRates collection already on the entity.
        /// </summary>
        private BillingProfileModel BillingProfileEntityToDTO(BillProfile billingProfile, bool includeRates)
        {
            var dto = new BillingProfileModel
            {
                Id = billingProfile.Id,
                Name = billingProfile.Name,
            };

            // When BillRates is null, DefaultRate and Rates both stay unset, whatever includeRates
            // says.
            if (billingProfile.BillRates != null)
            {
                // At most one rate may be flagged default here. SingleOrDefault throws when two
                // are, and returns null when none is, leaving DefaultRate unset.
                var defaultRateDto = billingProfile.BillRates.Where(a => a.IsDefault).SingleOrDefault();

                if (defaultRateDto != null)
                {
                    // IsStepBased is derived from the StepBased bit of Options. Steps map ChangeAt
                    // and Rate, and each day maps its time windows as start and end seconds.
                    dto.DefaultRate = new BillingProfileRateModel()
                    {
                        Id = defaultRateDto.Id,
                        StartFee = defaultRateDto.StartFee,
                        MinimumFee = defaultRateDto.MinimumFee,
                        Rate = defaultRateDto.Rate,
                        ChargeEvery = defaultRateDto.ChargeEvery,
                        ChargeAfter = defaultRateDto.ChargeAfter,
                        IsStepBased = defaultRateDto.Options.HasFlag(BillRateOptionType.StepBased),
                        RateSteps = defaultRateDto.BillRateSteps.Select(s => new BillingProfileRateModelStep()
                        {
                            ChangeAt = s.ChangeAt,
                            Rate = s.Rate
                        }).ToList(),
                        Days = defaultRateDto.Days.Select(b => new BillingProfileRateModelDay()
                        {
                            Day = b.Day,
                            DayTimesApplicable = b.Times.Select(c => new BillingProfileRateModelDayTime()
                            {
                                StartSecond = c.StartSecond,
                                EndSecond = c.EndSecond
                            }).ToList()
                        })
                    };
                }

                // When includeRates is false, Rates is left unset and only DefaultRate is filled.
                if (includeRates)
                {
                    // The default rate is excluded here, so it appears only in DefaultRate and not
                    // again in Rates.
                    var rates = billingProfile.BillRates.Where(a => !a.IsDefault).ToList();

                    dto.Rates = rates.Select(a => new BillingProfileRateModel()
                    {
                        Id = a.Id,
                        StartFee = a.StartFee,
                        MinimumFee = a.MinimumFee,
                        Rate = a.Rate,
                        ChargeEvery = a.ChargeEvery,
                        ChargeAfter = a.ChargeAfter,
                        IsStepBased = a.Options.HasFlag(BillRateOptionType.StepBased),
                        RateSteps = a.BillRateSteps.Select(s => new BillingProfileRateModelStep()
                        {
                            ChangeAt = s.ChangeAt,
                            Rate = s.Rate
                        }).ToList(),
                        Days = a.Days.Select(b => new BillingProfileRateModelDay()
                        {
                            Day = b.Day,
                            DayTimesApplicable = b.Times.Select(c => new BillingProfileRateModelDayTime()
                            {
                                StartSecond = c.StartSecond,
                                EndSecond = c.EndSecond
                            }).ToList()
                        }).ToList()
                    }).ToList();
                }
            }
            return dto;
        }
    }
}
