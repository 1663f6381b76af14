/*
 * Reads, filters, pages and clears server log records. GetAsync with a filter builds a query step
 * by step from the optional filter fields, lets the shared pagination helper fetch one page, and
 * maps each row through the same mapping delegate used by the single-record lookup. Exception
 * details are stored separately and are deserialized on request. Clearing empties both the log
 * table and its exception table with raw SQL inside a transaction.
 */
using Microsoft.EntityFrameworkCore;
using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ServerService;
using TransformLib;

namespace Gizmo.Server.Services.Repositories
{
    [Register(typeof(ILogService))]
    public sealed class LogService : ILogService
    {
        private readonly IGizmoDbContextProviderConcrete _dbContextProvider;
        private readonly ILogger<LogService> _logger;

        public LogService(IGizmoDbContextProviderConcrete dbContextProvider, ILogger<LogService> logger)
        {
            _dbContextProvider = dbContextProvider;
            _logger = logger;
        }

        public async Task<PagedList<LogModel>> GetAsync(LogsFilter filter,
            CancellationToken cancellationToken = default)
        {
            // Every method opens its own context from the provider and disposes it on return, so
            // no state is shared between calls.
            using var dbContext = _dbContextProvider.GetDbNonProxyContext();
            
            IQueryable<Log> query = dbContext.Log.AsQueryable();

            // A row matches when all bits of its module type are set in the filter value, so a
            // filter combining several flags matches several module types.
            if (filter.ModuleType is not null)
            {
                query = query.Where(e => ((SharedLib.ModuleEnum)filter.ModuleType).HasFlag((Enum)e.ModuleType));
            }

            if (filter.MessageType is not null)
            {
                query = query.Where(e => ((SharedLib.EventTypes)filter.MessageType).HasFlag((Enum)e.MessageType));
            }

            // Equal uses only DateFrom and ignores DateTo. Every other option is treated as a
            // range whose bounds are both inclusive and each optional, so a null bound leaves that
            // side open.
            if (filter.DateCompareOption is not CompareRangeOptions.None)
            {
                if (filter.DateCompareOption is CompareRangeOptions.Equal)
                {
                    if (filter.DateFrom is not null)
                    {
                        query = query.Where(e => e.Time == filter.DateFrom.Value);
                    }
                }
                else
                {
                    if (filter.DateFrom is not null)
                    {
                        query = query.Where(e => e.Time >= filter.DateFrom.Value);
                    }

                    if (filter.DateTo is not null)
                    {
                        query = query.Where(e => e.Time <= filter.DateTo.Value);
                    }
                }
            }

            // The IsNullOrEmpty options do not use the text, but they only apply when Message
            // itself is non-null. Options not handled here add no message filter.
            if (filter.Message is not null)
            {
                switch (filter.MessageCompareOption)
                {
                    case CompareStringOptions.Contains:
                        // Copying the pattern into a local lets the query use it as a parameter
                        // value. The % on both sides matches the text anywhere in the message.
                        var likeQuery = $"%{filter.Message}%";
                        query = query.Where(e => EF.Functions.Like(e.Message, likeQuery));
                        break;
                    case CompareStringOptions.Equals:
                        var equalsQuery = filter.Message;
                        query = query.Where(e => e.Message == equalsQuery);
                        break;
                    case CompareStringOptions.StartsWith:
                        var startsWithQuery = $"{filter.Message}%";
                        query = query.Where(e => EF.Functions.Like(e.Message, startsWithQuery));
                        break;
                    case CompareStringOptions.EndsWith:
                        var endsWithQuery = $"%{filter.Message}";
                        query = query.Where(e => EF.Functions.Like(e.Message, endsWithQuery));
                        break;
                    case CompareStringOptions.IsNullOrEmpty:
                        query = query.Where(e => string.IsNullOrEmpty(e.Message));
                        break;
                    case CompareStringOptions.IsNotNullOrEmpty:
                        query = query.Where(e => !string.IsNullOrEmpty(e.Message));
                        break;
                }
            }

            // The helper fetches one page of entities and its cursors. The entities are then
            // mapped here and the cursors are copied onto the new list so that paging still works.
            var pagedList = await query.PaginateAsync<Log, LogModel>(filter, cancellationToken);
            var restData = pagedList.Data.Select(e => _mapFunction(e));
            
            var result = new PagedList<LogModel>(restData)
            {
                NextCursor = pagedList.NextCursor,
                PrevCursor = pagedList.PrevCursor,
            };

            return result;
        }

        /// <summary>
        /// This single projection is shared by the paged and the single-record reads, so a field
        /// added to LogModel needs adding only here.
        /// </summary>
        private readonly Func<Log, LogModel> _mapFunction = e => new ()
        {
            Id = e.Id,
            Hostname = e.Hostname,
            HostNumber = e.HostNumber,
            Message = e.Message,
            Time = e.Time,
            Category = e.Category,
            ModuleType = e.ModuleType,
            ModuleVersion = e.ModuleVersion,
            MessageType = e.MessageType,
        };
        
        public async Task<LogModel> GetAsync(int id, CancellationToken cancellationToken = default)
        {
            using var dbContext = _dbContextProvider.GetDbNonProxyContext();
            
            return _mapFunction(await dbContext.DemandFindEntityAsync<Log, LogModel>(id, cancellationToken));
        }
        
        public async Task<LogExceptionModel> ExceptionGetAsync(int id, CancellationToken cancellationToken = default)
        {
            using var dbContext = _dbContextProvider.GetDbNonProxyContext();
            
            // The returned entity is not used here. The exception record is read by the separate
            // query that follows.
            var log = await dbContext.DemandFindEntityAsync<Log, LogModel>(id, cancellationToken);
            var logException = await dbContext.Log.Where(log => log.Id == id)
                .Select(log => log.Exception)
                .SingleOrDefaultAsync(cancellationToken);
            
            // A missing exception record, empty stored data, or data that fails to deserialize all
            // give LogExceptionModel.Empty. A deserialization failure is logged rather than
            // thrown.
            if (logException != null)
            {
                try
                {
                    var exceptionData = logException.ExceptionData;

                    if (exceptionData is null || exceptionData.Length == 0)
                        return LogExceptionModel.Empty;
                    
                    var exceptionObject = exceptionData.DeSerialize<Exception>();
                    
                    return new LogExceptionModel{Exception = exceptionObject.ToString()};

                }
                catch (Exception e)
                {
                    _logger.LogError(e, "Failed to deserialize log exception.");
                }
            }
            
            return LogExceptionModel.Empty;
        }

        public async Task<UpdateResult> ClearAsync(CancellationToken cancellationToken = default)
        {
            // SQL Server refuses to TRUNCATE a table that a foreign key references. So the child
            // table is emptied first, the key is dropped, Log is truncated, and the key is then
            // recreated with cascade delete. If this order changes, the script fails.
            const string query = @"TRUNCATE TABLE [LogException];
ALTER TABLE [LogException] DROP CONSTRAINT  [FK_dbo.LogException_dbo.Log_LogId];
TRUNCATE TABLE [Log];
ALTER TABLE [LogException] ADD CONSTRAINT  ""FK_dbo.LogException_dbo.Log_LogId"" FOREIGN KEY(LogId) REFERENCES [Log] (LogId) ON DELETE CASCADE;";
            
            using var dbContext = _dbContextProvider.GetDbNonProxyContext();
            // The transaction lets the four statements commit together, so a failure partway rolls
            // back to the previous state instead of leaving the constraint dropped.
            using var dbTransaction = dbContext.BeginTransaction();
            await dbContext.Database.ExecuteSqlRawAsync(query, cancellationToken);
            dbTransaction.Commit();
            return UpdateResult.Default;
        }
    }
}
