/*
 * Part of the Service class that links devices to hosts and answers three report queries from the
 * database. Each method opens its own non-proxy DefaultDbContext in a using block and awaits the
 * query inside it, so the query finishes before the context is disposed. The report methods build
 * LINQ queries that Entity Framework runs as a single database call when the list is materialised.
 * No state is shared between calls.
 */
using Gizmo.Web.Api.Models;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using MessagePack;
using Gizmo.Server.Services;
using System.Linq.Expressions;
using Gizmo.Web;
using ServerService;
using System.Collections.Concurrent;
using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.Cookies;
using ServerService.Reporting;
using ServerService.Reporting.Reports.Applications;
using Microsoft.EntityFrameworkCore;
using Gizmo;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;

namespace ServerService
{
  public partial class Service :
        IApplicationExecutablesRepository,
        IProductsRepository
  {
    #region IApplicationExecutablesRepository

    /// <summary>
    /// Links a device to a host and returns the new link's id. It throws EntityNotFoundException if
    /// either id is missing, and NonUniqueEntityValueException if an HDMI device is added to a host
    /// that already has one.
    /// </summary>
    public async Task<CreateResult> Create(int hostId, int deviceId)
    {
      using (DefaultDbContext db = GetDbNonProxyContext())
      {
        if (!await db.Hosts.AnyAsync(a => a.Id == hostId))
        {
          throw new EntityNotFoundException(hostId, typeof(HostModel));
        }
        var device = await db.Devices.Where(a => a.Id == deviceId).FirstOrDefaultAsync();
        if (device == null)
        {
          throw new EntityNotFoundException(deviceId, typeof(DeviceModel));
        }
        // Only DeviceHdmi devices get the Hdmi type; every other device kind stays None.
        DeviceType deviceType = DeviceType.None;
        if (device is DeviceHdmi)
        {

          deviceType = DeviceType.Hdmi;
        }

        // The deviceType comparison is part of the query condition, so for a non-HDMI device it is
        // false on every row and the duplicate check never throws.
        if (await db.DevicesHosts.AnyAsync(a => a.HostId == hostId && a.Device is DeviceHdmi && (int)deviceType == (int)DeviceType.Hdmi))
        {
          throw new NonUniqueEntityValueException("HostId", hostId, typeof(HostDTO));
        }
        // The link row's Id is only filled in after SaveChangesAsync, so the result is read after
        // the save.
        var deviceHost = db.DevicesHosts.Add(new Gizmo.DAL.Entities.DeviceHost()
        {
          DeviceId = deviceId,
          HostId = hostId,
        }).Entity;
        await db.SaveChangesAsync();

        return new CreateResult { Id = deviceHost.Id };
      }
    }

    #endregion


    #region Reports
    public async Task<List<ServerService.Reporting.AccountTransactionDTO>> GetAccountTransactions(DateTime dateFrom, DateTime dateTo, int? operatorId, int? registerId)
    {
      using (DefaultDbContext db = GetDbNonProxyContext())
      {
        // The entity query comes from the context's GetAccountTransactions and is mapped to report
        // DTOs while the context is still open.
        return await ServerService.Mappings.Mapper.MapListAsync<ServerService.Reporting.AccountTransactionDTO, AccountTransaction>(db.GetAccountTransactions(dateFrom, dateTo, operatorId, registerId));
      }
    }

    public async Task<List<ServerService.Reporting.ListItemDTO>> GetUsers()
    {
      using (DefaultDbContext db = GetDbNonProxyContext())
      {
        // Lists active members who are not operators, sorted by username, as id and name pairs for
        // report pickers.
        return await db.UsersMember.Where(a => !a.IsDeleted && !(a is UserOperator)).OrderBy(a => a.Username).Select(a => new ServerService.Reporting.ListItemDTO { Id = a.Id, Name = a.Username }).ToListAsync();
      }
    }

    public async Task<List<ExecutableExecutionInfoDTO>> GetApplicationExecutablesExecutionData(int? userId, int? applicationId, DateRangeReportFilterBaseDTO filters)
    {
      // A report may filter by a host group or by a single host, but not both.
      if (filters.HostGroupId != null && filters.HostId != null)
      {
        throw new InvalidOperationException();
      }


      using (DefaultDbContext db = GetDbNonProxyContext())
      {

        // Pairs each executable with its install data so that the later filters can reach the
        // install's application, host and sessions.
        var query = db.ApplicationExecutables.AsNoTracking().Select(dp => new
        {
          Applicationdata = dp.ApplicationInstallData,
          data = dp
        });

        if (applicationId != null)
        {
          query = query.Where(a => a.Applicationdata.ApplicationId == applicationId);
        }



        // Keeps executables whose install has at least one session by this user.
        if (userId != null)
        {
          query = query.Where(a => a.Applicationdata.Sessions.Any(a => a.UserId == userId));
        }

        // Both date bounds are exclusive. For example, an execution at exactly DateFrom is left
        // out.
        if (filters.DateFrom != null)
        {
          query = query.Where(a => a.data.DateLastExecuted > filters.DateFrom);
        }

        if (filters.DateTo != null)
        {
          query = query.Where(a => a.data.DateLastExecuted < filters.DateTo);
        }

        if (filters.HostGroupId != null)
        {
          query = query.Where(a => a.Applicationdata.Host.HostGroupId == filters.HostGroupId);
        }

        if (filters.HostId != null)
        {
          query = query.Where(a => a.Applicationdata.HostId == filters.HostId);
        }

        // UserName comes from a session that matches userId, or from any session when userId is
        // null. It is null if no session matches.
        var queryFinal = query.Select(a => new
        {
          a.data.ProductDescription,
          a.data.OriginalFilename,
          a.data.FileDescription,
          a.data.Path,
          a.data.ProductVersion,
          a.data.Filename,
          a.data.LegalCopyright,
          a.data.AssemblyVersion,

          UserName = a.Applicationdata.Sessions.Where(a => userId == null || a.UserId == userId).Select(a => a.User.Username).FirstOrDefault(),
          executionsCount = a.data.ExecutionsCount
        });
        // The flat projection is mapped to DTOs, where ProductDescription fills ProductName. The
        // whole query runs here.
        return await queryFinal.Select(a => new ExecutableExecutionInfoDTO()
        {
          ProductName = a.ProductDescription,
          OriginalFilename = a.OriginalFilename,
          FileDescription = a.FileDescription,
          Path = a.Path,
          ProductVersion = a.ProductVersion,
          Filename = a.Filename,
          LegalCopyright = a.LegalCopyright,
          AssemblyVersion = a.AssemblyVersion,

          UserName = a.UserName,
          ExecutionsCount = a.executionsCount
        }).ToListAsync();
      }
    }

    #endregion
  }
}
