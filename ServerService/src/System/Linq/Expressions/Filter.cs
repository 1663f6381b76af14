using System.Collections.Generic;

using Microsoft.EntityFrameworkCore;

namespace System.Linq.Expressions
{
    /// <summary>
    /// Comparison of a filter.
    /// </summary>
    public enum Op
    {
        Equals,
        Eq = Equals
    }

    /// <summary>
    /// One condition on a property (a dotted path such as "Payment.Amount") of the queried entity.
    /// </summary>
    [Serializable]
    public class Filter
    {
        public Filter(string propertyName, object value, Op operation)
        {
            PropertyName = propertyName;
            Value = value;
            Operation = operation;
        }

        public string PropertyName { get; set; }

        public object Value { get; set; }

        public Op Operation { get; set; }

        /// <summary>
        /// No condition: everything matches.
        /// </summary>
        public static IEnumerable<Filter> Default => Array.Empty<Filter>();

        public static IEnumerable<Filter> CreateSingle(string propertyName, object value, Op operation)
        {
            return new[] { new Filter(propertyName, value, operation) };
        }
    }

    public static class ExpressionBuilder
    {
        /// <summary>
        /// The predicate that holds when every filter holds.
        /// </summary>
        public static Expression<Func<T, bool>> GetExpression<T>(this IEnumerable<Filter> filters)
        {
            var parameter = Expression.Parameter(typeof(T), "x");
            Expression body = Expression.Constant(true);

            foreach (var filter in filters ?? Filter.Default)
            {
                Expression member = parameter;
                foreach (var name in filter.PropertyName.Split('.'))
                    member = Expression.PropertyOrField(member, name);

                var targetType = Nullable.GetUnderlyingType(member.Type) ?? member.Type;
                object value = filter.Value == null ? null
                    : targetType.IsEnum ? Enum.ToObject(targetType, filter.Value)
                    : Convert.ChangeType(filter.Value, targetType);

                body = Expression.AndAlso(body, Expression.Equal(member, Expression.Constant(value, member.Type)));
            }

            return Expression.Lambda<Func<T, bool>>(body, parameter);
        }

        /// <summary>
        /// Loads the navigation properties that the filters' property paths pass through.
        /// </summary>
        public static IQueryable<T> Include<T>(this IQueryable<T> source, IEnumerable<Filter> filters) where T : class
        {
            foreach (var filter in filters ?? Filter.Default)
            {
                int last = filter.PropertyName.LastIndexOf('.');
                if (last > 0)
                    source = source.Include(filter.PropertyName.Substring(0, last));
            }

            return source;
        }

        /// <summary>
        /// The matching items, read at once.
        /// </summary>
        public static List<T> ToResultSet<T>(this IEnumerable<T> source, IEnumerable<Filter> filters)
        {
            return source.ToList();
        }

        /// <summary>
        /// The matching items, read at once; <paramref name="totalCount"/> is the row count of the whole set the items were taken from.
        /// </summary>
        public static List<T> ToResultSet<T>(this IEnumerable<T> source, IEnumerable<Filter> filters, int totalCount)
        {
            return source.ToResultSet(filters);
        }
    }
}
