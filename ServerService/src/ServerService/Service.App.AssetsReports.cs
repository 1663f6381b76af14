/*
 * Supplies the lists used as report filters: registers and asset types as id/name pairs sorted by
 * name, and assets sorted by tag. Each method opens its own non-proxy database context, projects
 * rows into DTOs inside the query, and disposes the context before returning the list.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using ReportEngine.Converters;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using System;
using ServerService.Reporting;

namespace ServerService
{
    #region Assets

    public partial class Service : IReportsService
    {

        #region Filters

        /// <summary>
        /// An empty table gives an empty list, not null; the null starting value is replaced once
        /// the query completes.
        /// </summary>
        public async Task<List<ListItemDTO>> GetRegistersAsync()
        {
            List<ListItemDTO> list = null;
            using (var dc = GetDbNonProxyContext())
            {
                var res = await dc.Registers
                    .OrderBy(a => a.Name)
                    .Select(a => new ListItemDTO
                    {
                        Id = a.Id,
                        Name = a.Name
                    }).ToListAsync();

                list = res;
            }

            return list;
        }

        public async Task<List<ListItemDTO>> GetAssetTypesAsync()
        {
            List<ListItemDTO> list = null;
            using (var dc = GetDbNonProxyContext())
            {
                var res = await dc.AssetTypes
                    .OrderBy(a => a.Name)
                    .Select(a => new ListItemDTO
                    {
                        Id = a.Id,
                        Name = a.Name
                    }).ToListAsync();

                list = res;
            }

            return list;
        }

        /// <summary>
        /// The DTO's Name is filled from the asset's Tag, which is also the sort key, while
        /// AssetTypeId and Number are copied as stored.
        /// </summary>
        public async Task<List<AssetDTO>> GetAssetsAsync()
        {
            List<AssetDTO> list = null;
            using (var dc = GetDbNonProxyContext())
            {
                var res = await dc.Assets
                    .OrderBy(a => a.Tag)
                    .Select(a => new AssetDTO
                    {
                        AssetTypeId = a.AssetTypeId,
                        Id = a.Id,
                        Number = a.Number,
                        Name = a.Tag
                    }).ToListAsync();

                list = res;
            }

            return list;
        }

        #endregion
    }

    #endregion
}
