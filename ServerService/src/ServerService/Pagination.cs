using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Gizmo.DAL.Entities;
using Gizmo.Web.Api.Models;
using Gizmo.Web.Api.Models.Abstractions;

namespace ServerService;

public static class Pagination
{
    private const string NullValue = "null";

    private const int DefaultLimit = 20;

    /// <summary>
    /// Возвращает отсортированную страничку по данным полям
    /// </summary>
    /// <param name="query">Исходный запрос</param>
    /// <param name="filter">Фильтр, по которому будет идти сортировка</param>
    /// <typeparam name="TWebApiModel">?Web Api модель, которая ссылается на поля фильтра?</typeparam>
    /// <typeparam name="TEntity">Энтити</typeparam>
    /// <returns>Страничку</returns>
    public static async Task<PagedList<TEntity>> PaginateAsync<TEntity,
            TWebApiModel>(
            this IQueryable<TEntity> query,
            IModelFilter<TWebApiModel> filter,
            CancellationToken cToken = default)
        where TEntity : EntityBase
        where TWebApiModel : class, IWebApiModel
    {
        // A list asked for without paging parameters gets the first page of the default size.
        filter.Pagination ??= new ModelFilterPagination { Limit = DefaultLimit };
        var isCursor = filter.Pagination.Cursor != null;

        var property = isCursor ? filter.Pagination.Cursor.Name : filter.Pagination.SortBy;

        if (property == null)
            property = "Id";

        PropertyInfo sortableProp;

        // Id is looked up on the entity directly and needs no SortableAttribute on the web API
        // model.
        if (property.Equals("Id", StringComparison.OrdinalIgnoreCase)) {
            var property1 = PaginationReflection.GetCachedProperty<TEntity>("Id");
            if (property1 == null)
                throw new ArgumentException("Sorting property 'Id' was not found.");
            sortableProp = property1;
        }
        else {
            var property1 = PaginationReflection.GetCachedProperty<TWebApiModel>(property);
            if (property1 == null)
                throw new ArgumentException($"Sortable property '{property}' was not found in the '{typeof(TWebApiModel).Name}'.");
            var propertyInfo = property1;

            var sortableAttr = propertyInfo.GetCustomAttribute<SortableAttribute>();
            if (sortableAttr == null)
                throw new ArgumentException($"Property '{property}' is not sortable. Set the'{nameof(SortableAttribute)}' in the '{typeof(TWebApiModel).Name}' for this property.");

            // SortableAttribute.Name maps the API property to a differently named entity property;
            // when it is not set, the API property name is used.
            var serverProperty = sortableAttr.Name ?? propertyInfo.Name;

            var property2 = PaginationReflection.GetCachedProperty<TEntity>(serverProperty);

            if (property2 == null)
                throw new ArgumentException(
                    $"Sortable property '{property}' was mapped to the server property '{serverProperty}' by '{nameof(SortableAttribute)}'. But it was not found on the server.");

            sortableProp = property2;
        }

        if (isCursor)
        {
            // A cursor value equal to the literal text "null" marks a null sort value, matching
            // what GetCursorsValue writes for a null property.
            var withNullValue = filter.Pagination.Cursor.Value.Equals(NullValue);

            var value = withNullValue ? null : filter.Pagination.Cursor.Value;

            // Keyset condition for moving backward: rows whose sort value equals the cursor value
            // and whose Id is below the cursor Id, or whose sort value is below it. The Id
            // tie-break keeps rows with equal sort values from being skipped or repeated.
            if (!filter.Pagination.Cursor.IsForward)
                query = query.Where(PaginationExpressions<TEntity>.Or(PaginationExpressions<TEntity>.And(PaginationExpressions<TEntity>.Equal(sortableProp, value),
                                             x => x.Id < filter.Pagination.Cursor.Id),
                                             PaginationExpressions<TEntity>.LessThan(sortableProp,
                                             value)));
            else
                query = query.Where(PaginationExpressions<TEntity>.Or(PaginationExpressions<TEntity>.And(PaginationExpressions<TEntity>.Equal(sortableProp, value), x => x.Id > filter.Pagination.Cursor.Id),
                    PaginationExpressions<TEntity>.GreaterThan(sortableProp, value)));

            // The ordering must match the direction of the Where filter, so that Take returns the
            // rows nearest the cursor and not the ones at the far end of the set.
            if (!filter.Pagination.Cursor.IsForward)
                query = query.OrderByDescending(sortableProp.Name).ThenByDescending(x => x.Id);
            else
                query = query.OrderBy(sortableProp.Name).ThenBy(x => x.Id);
        }
        else
        {
            if (!filter.Pagination.IsAsc)
                query = query.OrderByDescending(sortableProp.Name).ThenByDescending(x => x.Id);
            else
                query = query.OrderBy(sortableProp.Name).ThenBy(x => x.Id);
        }

        // One row more than Limit is fetched only to detect another page; for Limit 20, a result
        // of 21 rows means more data remains, and GetPagedList drops the extra row.
        var queryResult = await query
            .Take(filter.Pagination.Limit + 1)
            .ToArrayAsync(cToken);

        var pagedList = GetPagedList(
            queryResult,
            sortableProp,
            filter.Pagination,
            isCursor);

        return pagedList;
    }

    /// <summary>
    /// Возвращает страничку с учетом кол-ва записей, сортировки и параметра withCursor (обычная пагинация или с курсорами)
    /// </summary>
    /// <param name="queryResult">Выборка по запросу</param>
    /// <param name="sortableProp">Сортировка</param>
    /// <param name="pagination">Кол-во записей на страничку</param>
    /// <param name="withCursor">Обычная пагинация или с курсорами</param>
    /// <typeparam name="T">Энтити</typeparam>
    /// <returns>Страничку</returns>
    private static PagedList<T> GetPagedList<T>(T[] queryResult,
        PropertyInfo sortableProp,
        ModelFilterPagination pagination,
        bool withCursor)
        where T : EntityBase
    {
        var queryResultLimited = queryResult.Take(pagination.Limit).ToArray();
        if (!queryResultLimited.Any())
            return new PagedList<T>(queryResultLimited);

        var isAscFirst = withCursor
            ? pagination.Cursor.IsAsc
            : pagination.IsAsc;

        T firstItem;
        T lastItem;

        // The rows of a backward page arrive in reverse sort order. Unless IsScroll is set, they
        // are reversed back into display order; with IsScroll the order is kept and only the roles
        // of first and last row are swapped.
        if (isAscFirst)
        {
            if (!pagination.IsScroll)
            {
                if (pagination.Cursor?.IsForward == false)
                    Array.Reverse(queryResultLimited);

                firstItem = queryResultLimited.First();
                lastItem = queryResultLimited.Last();
            }
            else if (pagination.Cursor?.IsForward == false)
            {
                firstItem = queryResultLimited.Last();
                lastItem = queryResultLimited.First();
            }
            else
            {
                firstItem = queryResultLimited.First();
                lastItem = queryResultLimited.Last();
            }
        }
        else
        {
            if (!pagination.IsScroll)
            {
                if (pagination.Cursor?.IsForward == true)
                    Array.Reverse(queryResultLimited);

                firstItem = queryResultLimited.First();
                lastItem = queryResultLimited.Last();
            }
            else if (pagination.Cursor?.IsForward == true)
            {
                firstItem = queryResultLimited.Last();
                lastItem = queryResultLimited.First();
            }
            else
            {
                firstItem = queryResultLimited.First();
                lastItem = queryResultLimited.Last();
            }
        }

        var firstItemCursor = GetCursorsValue(firstItem, sortableProp);

        // для страниц размером 'Limit' элемент первой и последней записи может быть одинаковым
        var lastItemCursor = firstItem.Id == lastItem.Id
            ? firstItemCursor
            : GetCursorsValue(lastItem, sortableProp);

        bool hasNextPage;
        bool hasPrevPage;

        // When a cursor is present, arriving by one direction means a page exists on the other
        // side, so that flag is always true. The flag for the direction of travel depends on
        // whether the extra row came back.
        if (isAscFirst)
        {
            // если довперед (полное) или назад (полное)
            hasNextPage = (pagination.Cursor == null && (queryResult.Length > pagination.Limit))
                || pagination.Cursor?.IsForward == false
                || (pagination.Cursor?.IsForward == true && queryResult.Length > pagination.Limit);

            // если довперед (полное) или назад (полное)
            hasPrevPage = pagination.Cursor?.IsForward == true
                                  || pagination.Cursor?.IsForward == false && queryResult.Length > pagination.Limit;
        }
        else
        {
            // если довперед (полное) или назад (полное)
            hasNextPage = (pagination.Cursor == null && queryResult.Length > pagination.Limit)
                || pagination.Cursor?.IsForward == true
                || (pagination.Cursor?.IsForward == false && queryResult.Length > pagination.Limit);

            // если довперед (полное) или назад (полное)
            hasPrevPage = pagination.Cursor?.IsForward == false
                          || pagination.Cursor?.IsForward == true && queryResult.Length > pagination.Limit;
        }


        // Cursors carry the name of the property the page was sorted by (the incoming cursor's Name,
        // or pagination.SortBy without a cursor), while PaginateAsync reads Cursor.Name when a
        // cursor is given. Changing which of the two names is written here changes which property
        // the next request sorts by.
        var pagedList = new PagedList<T>(queryResultLimited)
        {
            NextCursor = hasNextPage
                ? new PaginationCursor
                {
                    Id = lastItem.Id,
                    Name = withCursor ? pagination.Cursor.Name : pagination.SortBy,
                    Value = lastItemCursor,
                    IsForward = isAscFirst,
                    IsAsc = isAscFirst
                }
                : null,
            PrevCursor = hasPrevPage
                ? new PaginationCursor
                {
                    Id = firstItem.Id,
                    Name = withCursor ? pagination.Cursor.Name : pagination.SortBy,
                    Value = firstItemCursor,
                    IsForward = !isAscFirst,
                    IsAsc = isAscFirst
                }
                : null
        };

        return pagedList;
    }

    // preparation for sorting by different types,
    // in case of future different representation for different types
    /// <summary>
    /// ? возвращает отформатированное исходное значение
    /// </summary>
    /// <param name="item">Объект, свойство которого возвращаем</param>
    /// <param name="property">Свойство, значение которого возвращаем</param>
    /// <typeparam name="T">Тип объекта</typeparam>
    /// <returns>Отформатированное исходное значение</returns>
    private static string GetCursorsValue<T>(T item, PropertyInfo property)
        where T : EntityBase
    {
        var origValue = property.GetValue(item);

        if (origValue == null)
            return NullValue;

        var type = PaginationReflection.GetNotNullableType(property.PropertyType);

        // string formatting in case when sorting by DateTime or Decimal
        if (type != null && type == typeof(DateTime))
            return ((DateTime)origValue).ToString("yyyy-MM-dd HH:mm:ss:fffffff", CultureInfo.CurrentCulture);

        if (type != null && type == typeof(Decimal))
            return ((Decimal)origValue).ToString(CultureInfo.CurrentCulture);

        return origValue.ToString();
    }
}
