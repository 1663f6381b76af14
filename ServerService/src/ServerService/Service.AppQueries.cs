/*
 * Reads applications and their executables from the database. Each method opens its own non-proxy
 * context in a using block and runs ToList before that context is disposed, so results are fully
 * loaded when returned. List queries use Include, while AppGetGraph loads each relation explicitly
 * through context entries. AppGetByUsage ranks applications by summed usage span.
 */
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Server.Services.Repositories;
using SharedLib;
using System; using System.Linq;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;

namespace ServerService
{
  public partial class Service : IApplicationExecutablesRepository
  {
    /// <summary>
    /// Returns a list of all applications and related executables on database
    /// </summary>
    /// <returns></returns>
    public IEnumerable<App> AppGet()
    {
      using(var cx = GetDbNonProxyContext()) {
        // AsNoTracking skips change tracking for this read-only list, and ToList runs the query
        // while the context is still open.
        return cx.Applications.AsNoTracking()
          .Include(x => x.Publisher)
          .Include(x => x.Developer)
          .Include(x => x.AppExes)
          .Include(x => x.AppLinks)
          .OrderBy(x => x.Title)
          .ToList();
      }
    }
    /// <summary>
    /// Returns a list of all applications
    /// </summary>
    /// <returns></returns>
    public IEnumerable<App> AppGetWithoutExe()
    {
      using(var cx = GetDbNonProxyContext()) {
        return cx.Applications.AsNoTracking()
          .Include(x => x.Publisher)
          .Include(x => x.Developer)
          .Include(x => x.AppLinks)
          .OrderBy(x => x.Title)
          .ToList();
      }
    }
    /// <summary>
    /// Returns a list of executables with their deployments for a given application
    /// </summary>
    /// <returns></returns>
    public IEnumerable<AppExe> AppExeGetWithDeployment(int appId)
    {
      using(var cx = GetDbNonProxyContext()) {
        // Tracking is left on here, so the deployment links handled by the explicit loads below
        // are entries of this same context.
        var appExes = cx.AppExes.Where(x => x.AppId == appId).Include(x => x.Deployments).Include(x => x.DefaultDeployment).ToList();
        appExes.ForEach(x => {
          // Each link's Deployment is loaded with its own query, one per link. An application with
          // no executables returns an empty list.
          x.Deployments.ToList().ForEach(y => {
            cx.Entry(y).Reference(e => e.Deployment).Load();
          });
        });
        return appExes;
      }
    }
    /// <summary>
    /// Returns a list of all applications and usage based on "dFrom", "dTO", "maxResults", "direction", "title"
    /// "maxResults" -1 returns everything
    /// </summary>
    /// <returns></returns>
    public IEnumerable<App> AppGetByUsage(DateTime dFrom, DateTime dTo, int maxResults, FilterResultDirection direction, string title)
    {
      using(var cx = GetDbNonProxyContext()) {
        // A null title skips the filter, and otherwise Contains matches titles holding it as a
        // substring. The filter runs in the database before ToList.
        var query = cx.Applications.Include(x => x.AppExes).Where(x => title == null || x.Title.Contains(title)).ToList();
        var  appIds = query.Select(x => x.Id);

        // Only stats whose StartTime lies within dFrom to dTo, both ends included, are read, and
        // only for the applications just found, in the same context that tracks them.
        var tempStats = cx.AppStats.Where(x => appIds.Contains(x.AppId)).Where(x => x.StartTime >= dFrom && x.StartTime <= dTo).ToList();

        // The sort key is the sum of Span over each application's AppStats as held in memory. An
        // application with none sums to zero and so comes first when ascending.
        if(direction == FilterResultDirection.Asc) {
          query = query.OrderBy(x => x.AppStats.Sum(s => s.Span)).ToList();
        } else {
          query = query.OrderByDescending(x => x.AppStats.Sum(s => s.Span)).ToList();
        }
        // A maxResults of zero or below returns every match. For example, 5 with a descending
        // direction keeps the five highest totals.
        return maxResults <= 0 ? query.ToList() : query.Take(maxResults).ToList();
      }
    }
    /// <summary>
    /// Returns a list of all applications ids 
    /// </summary>
    /// <returns></returns>
    public IEnumerable<int> AppGetIds()
    {
      using(var cx = GetDbNonProxyContext()) {
        // Only the Id column is selected, so no full application rows are read.
        return cx.Applications.Select(x => x.Id).ToList();
      }
    }
    /// <summary>
    /// Returns the complete graph of app and associated executables, tasks, deployments, personal files and licenses
    /// </summary>
    /// <param name="entityId"></param>
    /// <returns></returns>
    public App AppGetGraph(int entityId)
    {
      using(var cx = GetDbNonProxyContext()) {
        App app = cx.DemandFind<App>(entityId);
        cx.Entry(app).Reference(x => x.Developer).Load();
        cx.Entry(app).Reference(x => x.Publisher).Load();
        cx.Entry(app).Reference(x => x.Image).Load();
        // Collections loaded through Query().OrderBy().Load() are not returned directly; the
        // context fills them into the navigation.
        cx.Entry(app).Collection(x => x.AppExes).Query().OrderBy(x => x.DisplayOrder).Load();
        cx.Entry(app).Collection(x => x.AppLinks).Load();

        foreach(AppExe appExeRef in app.AppExes) {
          cx.Entry(appExeRef).Collection(x => x.AppExeCdImages).Load();
          cx.Entry(appExeRef).Collection(x => x.PersonalFiles).Query().OrderBy(x => x.UseOrder).Load();
          cx.Entry(appExeRef).Collection(x => x.Deployments).Query().OrderBy(x => x.UseOrder).Load();
          cx.Entry(appExeRef).Collection(x => x.Licenses).Query().OrderBy(x => x.UseOrder).Load();
          cx.Entry(appExeRef).Collection(x => x.Tasks).Query().OrderBy(x => x.UseOrder).Load();
          cx.Entry(appExeRef).Collection(x => x.MaxUsers).Query().Load();
          cx.Entry(appExeRef).Reference(x => x.Image).Load();

          // Each link collection is copied with ToList before iterating. Every linked entity is
          // then loaded, with deployment dependencies and license keys one level further, so the
          // graph is complete before the context closes.
          appExeRef.Deployments.ToList().ForEach(x => {
            cx.Entry(x).Reference(x => x.Deployment).Load();
            cx.Entry(x.Deployment).Collection(y => y.Dependencies).Load();
          });
          appExeRef.PersonalFiles.ToList().ForEach(x => {
            cx.Entry(x).Reference(x => x.PersonalFile).Load();
          });
          appExeRef.Licenses.ToList().ForEach(x => {
            cx.Entry(x).Reference(x => x.License).Load();
            cx.Entry(x.License).Collection(y => y.LicenseKeys).Load();

          });
          appExeRef.Tasks.ToList().ForEach(x => {
            cx.Entry(x).Reference(x => x.TaskBase).Load();
          });
          cx.Entry(appExeRef).Reference(x => x.DefaultDeployment).Load();


        }
        return app;
      }
    }
    /// <summary>
    /// Fetches one executable with its application, publisher, developer, CD images and linked
    /// deployments, licenses, personal files and tasks through eager Includes rather than
    /// per-relation loads.
    /// </summary>
    public AppExe AppExeExecutionGraphGet(int entityId)
    {
      using(var ctx = GetDbNonProxyContext()) {
        AppExe appExe = ctx.AppExes
            .Where(app => app.Id == entityId)
            .Include(exe => exe.App)
            .Include(exe => exe.App.Publisher)
            .Include(exe => exe.App.Developer)
            .Include(exe => exe.AppExeCdImages)
            .Include(exe => exe.Deployments).ThenInclude(dep => dep.Deployment)
            .Include(exe => exe.Licenses).ThenInclude(lic => lic.License)
            .Include(exe => exe.PersonalFiles).ThenInclude(puf => puf.PersonalFile)
            .Include(exe => exe.Tasks).ThenInclude(task => task.TaskBase)
            .SingleOrDefault();

        // SingleOrDefault yields null when no executable has this Id, and that case is raised as
        // EntityNotFoundException instead of being returned.
        if(appExe == null) {
          throw new EntityNotFoundException(entityId, typeof(AppExe));
        }

        return appExe;
      }
    }
  }
}
