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
/// Provides a concrete implementation of the <see cref="IUserPaymentMethodsService"/> interface.
/// This class handles operations related to payment methods,
/// including retrieval, filtering, and manipulation of payment method data,
/// and interacts with the database to achieve these operations.
/// </summary>
[Register(typeof(IUserPaymentMethodsService))]
public sealed class UserPaymentMethodsService : IUserPaymentMethodsService
{
    /// <summary>
    /// The database context provider used for database operations.
    /// </summary>
    private readonly IGizmoDbContextProviderConcrete _dbContextProvider;

    /// <summary>
    /// The logger instance used for logging information and error messages within the service.
    /// </summary>
    private readonly ILogger _logger;

    /// <summary>
    /// The database log service used for recording events related to database operations.
    /// </summary>
    private readonly IDatabaseLogService _databaseLog;

    public UserPaymentMethodsService(
        IGizmoDbContextProviderConcrete dbContextProvider,
        IDatabaseLogService databaseLogService,
        ILogger<UserPaymentMethodsService> logger)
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
    /// Converts a payment method entity from the database context into a DTO for API responses.
    /// </summary>
    /// <param name="paymentMethod">The payment method entity to be converted.</param>
    /// <returns>A DTO representing the payment method entity.</returns>
    private static UserPaymentMethodModel UserPaymentMethodEntityToDTO(PaymentMethod paymentMethod)
    {
        // IsOnline is true whenever a payment provider is set. IsEnabled also needs IsEnabled on
        // the entity plus either the client flag or a provider, so an enabled method with neither
        // is reported as disabled.
        var paymentMethodModel = new UserPaymentMethodModel
        {
            Id = paymentMethod.Id,
            Name = paymentMethod.Name,
            DisplayOrder = paymentMethod.DisplayOrder,
            IsOnline = paymentMethod.PaymentProvider.HasValue,
            IsEnabled = paymentMethod.IsEnabled && (paymentMethod.IsClient || paymentMethod.PaymentProvider.HasValue),
            IsDeleted = paymentMethod.IsDeleted,
        };

        return paymentMethodModel;
    }

    #endregion

    #region IUserPaymentMethodsService

    /// <summary>
    /// Asynchronously retrieves a paginated list of user payment method entity based on the provided filter criteria.
    /// This method allows for filtering, sorting, and pagination by applying various conditions specified in the <paramref name="filter"/> parameter.
    /// </summary>
    /// <param name="userId">The unique identifier of the user whose payment methods are to be retrieved.</param>
    /// <param name="hostGroupId">The unique identifier of the host group associated with the user. Can be <c>null</c> if not applicable.</param>
    /// <param name="filter">The criteria for filtering, sorting, and paginating the payment method list.</param>
    /// <param name="ct">The cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A task representing the asynchronous operation, where T is a <see cref="PagedList{UserPaymentMethodModel}"/> containing the data and pagination details.</returns>
    public async Task<PagedList<UserPaymentMethodModel>> GetUserPaymentMethodsAsync(
        int userId,
        int? hostGroupId,
        UserPaymentMethodsFilter filter,
        CancellationToken ct = default)
    {
        // The context is disposed when the method returns, so every query must finish before then.
        using var cx = _dbContextProvider.GetDbNonProxyContext();

        // Rows are ordered by DisplayOrder before paging, so the page contents and cursors follow
        // display order rather than storage order.
        var query = cx.PaymentMethods
            .OrderBy(method => method.DisplayOrder)
            .AsQueryable();

        // The cancellation token is not passed to the pagination call, so cancelling only affects
        // awaited work that receives ct.
        var pagedList = await query.PaginateAsync<PaymentMethod, UserPaymentMethodModel>(filter);

        var listPaymentMethods = new List<UserPaymentMethodModel>();

        // Each entity on the page is mapped through the same conversion as the single-item lookup,
        // so list and detail results report IsOnline and IsEnabled identically.
        foreach (var paymentMethod in pagedList.Data)
        {
            listPaymentMethods.Add(UserPaymentMethodEntityToDTO(paymentMethod));
        }

        // The mapped list keeps the cursors from the entity page, so the next request continues
        // from the same position.
        var pagedResult = new PagedList<UserPaymentMethodModel>(listPaymentMethods)
        {
            PrevCursor = pagedList.PrevCursor,
            NextCursor = pagedList.NextCursor,
        };

        return pagedResult;
    }

    /// <summary>
    /// Asynchronously retrieves a user payment method entity by its ID.
    /// This method fetches the specified payment method from the database by its unique identifier (ID) and returns its details.
    /// </summary>
    /// <param name="userId">The unique identifier of the user whose payment method is to be retrieved.</param>
    /// <param name="hostGroupId">The unique identifier of the host group associated with the user. Can be <c>null</c> if not applicable.</param>
    /// <param name="id">The unique identifier of the payment method to be retrieved.</param>
    /// <param name="ct">The cancellation token to observe while waiting for the task to complete.</param>
    /// <returns>A task representing the asynchronous operation, where T is a <see cref="UserPaymentMethodModel"/> containing the payment method's info.</returns>
    /// <exception cref="EntityNotFoundException">Thrown when the user has no group or the specified payment method is not found in the database by the given ID.</exception>
    public async Task<UserPaymentMethodModel> GetUserPaymentMethodByIdAsync(
        int userId,
        int? hostGroupId,
        int id,
        CancellationToken ct = default)
    {
        using var cx = _dbContextProvider.GetDbNonProxyContext();

        // The user must exist and have a user group set. A missing user and a user whose
        // UserGroupId is null both end up here, because FirstOrDefault yields null in each case.
        if (!cx.UsersMember
                .Where(user => user.Id == userId)
                .Select(user => (int?)user.UserGroupId)
                .FirstOrDefault().HasValue)
        {
            // The exception carries the user id and the user model type, not the payment method
            // id, so callers can tell this failure apart from a missing payment method.
            throw new EntityNotFoundException(userId, typeof(UserModel));
        }

        var query = cx.PaymentMethods
            .Where(method => method.Id == id)
            .OrderBy(method => method.DisplayOrder)
            .AsQueryable();

        // Ids are unique, so at most one row matches and the ordering by DisplayOrder does not
        // change which one is returned. An unknown id throws rather than returning null.
        var paymentMethod = await query.FirstOrDefaultAsync(ct) ?? throw new EntityNotFoundException(id, typeof(UserPaymentMethodModel));

        var paymentMethodModel = UserPaymentMethodEntityToDTO(paymentMethod);

        return paymentMethodModel;
    }

    #endregion IUserPaymentMethodsService
}
