/*
 * Serves read-only GET endpoints over the application catalogue: paged lists, single lookups,
 * sorted titles, images, per-app ratings and aggregated info rows. Every action except Image opens
 * its own non-proxy context from Service and disposes it when the method returns, so no context is
 * shared between actions. The rating actions await DemandFindAsync for the app before querying its
 * ratings. The three info endpoints all go through GetAppInfos, which optionally sorts, builds
 * counts and sums inside the query, and then caps the row count.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using System.Linq;
using System.Threading.Tasks;
using Gizmo.DAL.Contexts;
using Gizmo.Server.Web.Api.Controllers;
using Microsoft.AspNetCore.Mvc;
using ServerService.Web.Api.Controllers.Models;

namespace ServerService.Web.Api.Controllers
{
    [ApiVersion("1.0")]
    public class AppsController : SecuredControllerWithServiceBase
    {
        public AppsController(Service service) : base(service)
        {
        }

        [HttpGet]
        public IEnumerable<App> Get(int? max, int? skip)
        {
            using DefaultDbContext cx = Service.GetDbNonProxyContext();

            // Sorting by Id before any Skip or Take keeps pages stable between calls. For example,
            // skip=20 and max=10 return the 21st through 30th apps by Id. AsNoTracking fits
            // because the entities are only read and copied.
            IQueryable<Gizmo.DAL.Entities.App> query = cx.Applications.AsNoTracking().OrderBy(app => app.Id).AsQueryable();

            // Skip is applied before Take, so max counts rows after the skipped ones. A null value
            // leaves that bound off.
            if (skip != null)
                query = query.Skip(skip.Value);

            if (max != null)
                query = query.Take(max.Value);

            // The page is loaded here, so the mapping to App below runs in memory on the loaded
            // entities.
            List<Gizmo.DAL.Entities.App> applications = query.ToList();

            List<App> apps = applications.Select(a => new App
            {
                Id = a.Id,
                Title = a.Title,
                Description = a.Description,
                Version = a.Version,
                AppCategoryId = a.AppCategoryId,
                DeveloperId = a.DeveloperId,
                PublisherId = a.PublisherId,
                AgeRating = a.AgeRating,
                ReleaseDate = a.ReleaseDate,
                Options = a.Options,
                AgeRatingType = a.AgeRatingType,
                Guid = a.Guid,
                CreatedById = a.CreatedById,
                CreatedTime = a.CreatedTime,
                ModifiedById = a.ModifiedById,
                ModifiedTime = a.ModifiedTime,
                DefaultExecutableId = a.DefaultExecutableId
            }).ToList();

            return apps;
        }

        [Route("{appId:int}")]
        [HttpGet]
        public App? GetById(int appId)
        {
            using DefaultDbContext cx = Service.GetDbNonProxyContext();

            // Find returns null when no row has this key. The action then returns null instead of
            // throwing.
            var application = cx.Applications.Find(appId);

            if (application == null)
                return null;

            var app = new App
            {
                Id = application.Id,
                Title = application.Title,
                Description = application.Description,
                Version = application.Version,
                AppCategoryId = application.AppCategoryId,
                DeveloperId = application.DeveloperId,
                PublisherId = application.PublisherId,
                AgeRating = application.AgeRating,
                ReleaseDate = application.ReleaseDate,
                Options = application.Options,
                AgeRatingType = application.AgeRatingType,
                Guid = application.Guid,
                CreatedById = application.CreatedById,
                CreatedTime = application.CreatedTime,
                ModifiedById = application.ModifiedById,
                ModifiedTime = application.ModifiedTime,
                DefaultExecutableId = application.DefaultExecutableId
            };

            return app;
        }


        [Route("[action]")]
        [HttpGet]
        public IEnumerable<AppTitle> Titles()
        {
            using DefaultDbContext cx = Service.GetDbNonProxyContext();

            // Sorting and projection happen in the query, so the list comes back alphabetical by
            // Title with only Id and Title filled.
            return cx.Applications.AsNoTracking().OrderBy(app => app.Title).Select(app => new AppTitle { Id = app.Id, Title = app.Title }).ToList();
        }

        [Route("{appId:int}/image")]
        [HttpGet]
        public byte[]? Image(int appId)
        {
            var appImage = Service.AppGetImage(appId);

            // If AppGetImage returns no record, the null-conditional yields null instead of
            // throwing.
            return appImage?.Image;
        }

        [Route("{appId:int}/rating")]
        [HttpGet]
        public async Task<ActionResult<IEnumerable<AppRating>>> RatingAsync(int appId)
        {
            using DefaultDbContext cx = Service.GetDbNonProxyContext();

            await cx.DemandFindAsync<Gizmo.DAL.Entities.App>(appId);

            var viewRates = await cx.AppRatings.Where(rating => rating.AppId == appId).Select(rating =>
                new AppRating
                {
                    UserId = rating.UserId,
                    Username = rating.User.Username,
                    Date = rating.Date,
                    Value = rating.Value
                }).ToListAsync();

            return viewRates;
        }

        [Route("{appId:int}/rating/average")]
        [HttpGet]
        public async Task<ActionResult<int>> RatingAverageAsync(int appId)
        {
            using DefaultDbContext cx = Service.GetDbNonProxyContext();

            await cx.DemandFindAsync<Gizmo.DAL.Entities.App>(appId);

            // Filtering to one AppId leaves at most one group, and the average uses integer
            // division. For example, ratings 4, 5 and 5 give 14 / 3 = 4. With no ratings there is
            // no group, so FirstOrDefaultAsync gives 0.
            int average = await cx.AppRatings.Where(rating => rating.AppId == appId).GroupBy(rating => rating.AppId)
                .Select(rating => rating.Sum(rate => rate.Value) / rating.Count()).FirstOrDefaultAsync();

            return average;
        }

        [Route("{appId:int}/rating/count")]
        [HttpGet]
        public async Task<ActionResult<int>> RatingCountAsync(int appId)
        {
            using DefaultDbContext cx = Service.GetDbNonProxyContext();

            await cx.DemandFindAsync<Gizmo.DAL.Entities.App>(appId);

            // Counts the rating rows for the app. The result is 0 when the app has none.
            return await cx.AppRatings.Where(rating => rating.AppId == appId).CountAsync();
        }

        [Route("infos")]
        [HttpGet]
        public IEnumerable<AppInfo> Infos(int? max)
        {
            return GetAppInfos(max);
        }

        [Route("infos/top/rating")]
        [HttpGet]
        public IEnumerable<AppInfo> TopRateInfos(int? max)
        {
            return GetAppInfos(max, AppInfoOrderBy.Rating);
        }

        [Route("infos/top/use")]
        [HttpGet]
        public IEnumerable<AppInfo> TopUseInfos(int? max)
        {
            return GetAppInfos(max, AppInfoOrderBy.Use);
        }

        /// <summary>
        /// Builds the info rows. It optionally orders by truncated average rating or by total Span,
        /// then projects totals and takes at most max rows. With no orderBy, no sort is applied, so
        /// the rows Take keeps follow the database's own order.
        /// </summary>
        private IEnumerable<AppInfo> GetAppInfos(int? max, AppInfoOrderBy? orderBy = null)
        {
            using DefaultDbContext cx = Service.GetDbNonProxyContext();

            IQueryable<Gizmo.DAL.Entities.App> apps = cx.Applications;

            if (orderBy != null)
            {
                switch (orderBy.Value)
                {
                    case AppInfoOrderBy.Rating:
                        {
                            // The Count > 0 guard avoids dividing by zero and ranks unrated apps
                            // at 0. Ties on the truncated average go to the app with more ratings.
                            // For example, ratings 5 and 4 average 9 / 2 = 4, which ties a single
                            // rating of 4, and the app with two ratings ranks first.
                            apps = apps.OrderByDescending(app => app.AppRatings.Count > 0 ? app.AppRatings.Select(rating => rating.Value).Sum() / app.AppRatings.Count : 0).ThenByDescending(app => app.AppRatings.Count);
                            break;
                        }
                    case AppInfoOrderBy.Use:
                        {
                            // Ranks apps by the sum of Span across their stats, highest first.
                            apps = apps.OrderByDescending(app => app.AppStats.Select(stat => stat.Span).Sum());
                            break;
                        }
                }
            }

            // Counts and sums are computed per app inside the query, so ratings and stats are not
            // loaded row by row.
            var query = apps.Select(app => new
                {
                    app.Title,
                    app.Id,
                    app.Description,
                    TotalRates = app.AppRatings.Count,
                    TotalRating = app.AppRatings.Select(rating => rating.Value).Sum(),
                    TotalExecutions = app.AppStats.Count,
                    TotalExecutionTime = app.AppStats.Select(stat => stat.Span).Sum()
                });

            // Take comes after ordering, so max keeps the top N under the chosen sort.
            if (max != null)
                query = query.Take(max.Value);

            // Rating repeats the integer average with the same zero guard. TotalExecutionSeconds
            // is filled with the summed Span unchanged.
            var infos = query.Select(app => new AppInfo
            {
                AppId = app.Id,
                Title = app.Title,
                Description = app.Description,
                RatingsCount = app.TotalRates,
                Rating = app.TotalRates > 0 ? app.TotalRating / app.TotalRates : 0,
                TotalExecutions = app.TotalExecutions,
                TotalExecutionSeconds = app.TotalExecutionTime
            }).ToList();

            return infos;
        }
    }
}
