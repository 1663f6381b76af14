using Gizmo.DAL;
using Gizmo.DAL.Contexts;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using ServerService;
using Microsoft.Extensions.Logging;
namespace Gizmo.Server.Services.Repositories;

/// <summary>
/// Provides a concrete implementation of the <see cref="IUserPersonalFilesService"/> interface.
/// This class handles operations related to personal files,
/// including retrieval, filtering, and manipulation of personal files data,
/// and interacts with the database to achieve these operations.
/// </summary>
[Register(typeof(IUserPersonalFilesService))]
public sealed class UserPersonalFilesService : IUserPersonalFilesService
{
    /// <summary>
    /// The database context provider responsible for managing DB connections and operations.
    /// </summary>
    private readonly IGizmoDbContextProviderConcrete _dbContextProvider;

    /// <summary>
    /// The logger instance for logging purposes.
    /// </summary>
    private readonly ILogger _logger;

    /// <summary>
    /// The database log service for recording database access logs.
    /// </summary>
    private readonly IDatabaseLogService _databaseLog;

    public UserPersonalFilesService(
        IGizmoDbContextProviderConcrete dbContextProvider,
        IDatabaseLogService databaseLogService,
        ILogger<UserPersonalFilesService> logger)
    {
        _dbContextProvider = dbContextProvider;
        _databaseLog = databaseLogService;
        _logger = logger;
    }

    #region Properties

    private ILogger Logger => _logger;

    #endregion Properties

    #region Helper methods

    /// <summary>
    /// Converts a personalFile entity from the database context into a <see cref="UserPersonalFileModel"/> model.
    /// </summary>
    /// <param name="personalFile">The personalFile entity to be converted.</param>
    /// <returns>A model representing the personal file entity.</returns>
    private static UserPersonalFileModel UserPersonalFileEntityToDTO(PersonalFile personalFile)
    {
        // All fields are copied as stored, including MaxQuota and CompressionLevel, with no range
        // or default applied. Any limits must be enforced where these values are written.
        var userPersonalFileModel = new UserPersonalFileModel
        {
            Id = personalFile.Id,
            Name = personalFile.Name,
            Caption = personalFile.Caption,
            Accessible = personalFile.Accessible,
            Source = personalFile.Source,
            MaxQuota = personalFile.MaxQuota,
            CompressionLevel = personalFile.CompressionLevel,
        };

        return userPersonalFileModel;
    }

    #endregion

    #region IUserPersonalFilesService

    /// <summary>
    /// Asynchronously retrieves a paginated list of user personal file entity based on the provided filter criteria.
    /// This method allows for filtering, sorting, and pagination by applying various conditions specified in the <paramref name="filter"/> parameter.
    /// </summary>
    /// <param name="userId">The unique identifier of the user whose personal file are to be retrieved.</param>
    /// <param name="hostGroupId">The unique identifier of the host group associated with the user. Can be <c>null</c> if not applicable.</param>
    /// <param name="filter">The criteria for filtering, sorting, and paginating the personal file list.</param>
    /// <param name="ct">The cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A task representing the asynchronous operation, where T is a <see cref="PagedList{UserPersonalFileModel}"/> containing the data and pagination details.</returns>
    public async Task<PagedList<UserPersonalFileModel>> GetUserPersonalFilesAsync(
        int userId,
        int? hostGroupId,
        UserPersonalFilesFilter filter,
        CancellationToken ct = default)
    {
        // The context lives until the method returns, and both the query and the mapping run
        // within that lifetime.
        using var cx = _dbContextProvider.GetDbNonProxyContext();

        // No ordering is applied here, so page order and cursors depend entirely on what
        // PaginateAsync and the filter impose.
        var query = cx.PersonalFiles
            .AsQueryable();

        // The cancellation token is not forwarded to pagination, so a cancelled request can still
        // run this query to completion.
        var pagedList = await query.PaginateAsync<PersonalFile, UserPersonalFileModel>(filter);

        var listPersonalFiles = new List<UserPersonalFileModel>();

        foreach (var personalFile in pagedList.Data)
        {
            listPersonalFiles.Add(UserPersonalFileEntityToDTO(personalFile));
        }

        // The returned page keeps the cursors from the entity page, so callers can page through
        // the full list without gaps.
        var pagedResult = new PagedList<UserPersonalFileModel>(listPersonalFiles)
        {
            PrevCursor = pagedList.PrevCursor,
            NextCursor = pagedList.NextCursor,
        };

        return pagedResult;
    }

    /// <summary>
    /// Asynchronously retrieves a user personal file entity by its ID.
    /// This method fetches the specified personal file from the database by its unique identifier (ID) and returns its details.
    /// </summary>
    /// <param name="userId">The unique identifier of the user whose personal file is to be retrieved.</param>
    /// <param name="hostGroupId">The unique identifier of the host group associated with the user. Can be <c>null</c> if not applicable.</param>
    /// <param name="id">The unique identifier of the personal file to be retrieved.</param>
    /// <param name="ct">The cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A task representing the asynchronous operation, where T is a <see cref="UserPersonalFileModel"/> containing the personal file's info.</returns>
    /// <exception cref="EntityNotFoundException">Thrown when the specified personal file is not found in the database by the given ID.</exception>
    public async Task<UserPersonalFileModel> GetUserPersonalFileByIdAsync(
        int userId,
        int? hostGroupId,
        int id,
        CancellationToken ct = default)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();

        // Unlike the payment method lookup, this does not check the user's group, and no user or
        // host group filter is applied.
        var query = cx.PersonalFiles
            .Where(file => file.Id == id)
            .AsQueryable();

        // An unknown id throws EntityNotFoundException tagged with the personal file model type
        // instead of returning null.
        var personalFile = await query.FirstOrDefaultAsync(ct) ?? throw new EntityNotFoundException(id, typeof(UserPersonalFileModel));

        var personalFileModel = UserPersonalFileEntityToDTO(personalFile);

        return personalFileModel;
    }

    #endregion IUserPersonalFilesService
}
