/*
 * Builds LINQ predicates and orderings from a property name and a raw string value, and adjusts
 * the generated Swagger document. A caller resolves the property through the case-insensitive
 * reflection cache, then asks PaginationExpressions<T> for an Equal, GreaterThan or LessThan
 * predicate. The request strips any nullable wrapper from the property type, picks a comparator
 * from a type table (or the enum path), and the comparator parses the string into a constant of
 * the property's exact type. Null column values are coalesced to a type default before comparing.
 * Predicates can then be merged with And/Or, and results sorted by a dotted property path.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Gizmo.DAL.Entities;
using Microsoft.AspNetCore.Http;
using Microsoft.OpenApi.Models;
using Swashbuckle.AspNetCore.SwaggerGen;

namespace ServerService
{
    /// <summary>
    /// Each comparator turns a null incoming string into the same default it uses for null column
    /// values: zero, false, the empty string, DateTime.MinValue or the first enum value.
    /// </summary>
    public static class PaginationComparators
    {
        /// <summary>
        /// Date filter values must match this pattern exactly, including the colon before the seven
        /// fractional-second digits; any other shape makes ParseExact throw FormatException.
        /// </summary>
        public const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss:fffffff";
        public const string DecimalFormat = "#,##0.00";
        public enum ComparisonTypes
        {
            Equal,
            GreaterThan,
            LessThan
        }
        /// <summary>
        /// Ordering operators are not defined for enum types in expression trees, so both the
        /// column and the constant are converted to the enum's underlying integral type before
        /// comparing.
        /// </summary>
        public static Expression<Func<T, bool>> CompareEnum<T>(PropertyInfo property, string propertyValue, ComparisonTypes comparisonType) where T : EntityBase
        {
            var enumType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            // The default is the first element returned by Enum.GetValues; a null column value and
            // a null filter string both become this value.
            var defaultValue = Enum.GetValues(enumType).GetValue(0);
            // Parsing ignores case and accepts either a member name or a numeric string; an
            // unknown name throws ArgumentException.
            var value = propertyValue is null ? Expression.Constant(defaultValue, property.PropertyType) : Expression.Constant(Enum.Parse(enumType, propertyValue, true), property.PropertyType);
            var type = Enum.GetUnderlyingType(enumType);
            var convertedValue = Expression.Convert(value, type);
            var parameter = Expression.Parameter(typeof(T));
            BinaryExpression condition;
            if (property.PropertyType.IsNullable())
            {
                // A null nullable-enum column is replaced with the default first, so that the
                // conversion to the integral type never meets a null.
                var coalesceExp = Expression.Coalesce(Expression.Property(parameter, property.Name), Expression.Constant(defaultValue, property.PropertyType));
                condition = GetComparisonCondition(Expression.Convert(coalesceExp, type), convertedValue, comparisonType);
            }
            else
            {
                condition = GetComparisonCondition(Expression.Convert(Expression.Property(parameter, property.Name), type), convertedValue, comparisonType);
            }

            return Expression.Lambda<Func<T, bool>>(condition, new[] { parameter });
        }

        public static Expression<Func<T, bool>> CompareByte<T>(PropertyInfo property, string propertyValue,
            ComparisonTypes comparisonType) where T : EntityBase
        {
            // byte.Parse throws OverflowException for values outside 0–255, for example "300".
            var value = propertyValue is null ? Expression.Constant((byte)0, property.PropertyType) : Expression.Constant(byte.Parse(propertyValue), property.PropertyType);
            return GetLambda<T>(property, value, (byte)0, comparisonType);
        }

        public static Expression<Func<T, bool>> CompareDecimal<T>(PropertyInfo property, string propertyValue,
            ComparisonTypes comparisonType) where T : EntityBase
        {
            decimal defaultValue = 0;
            // With NumberStyles.Number, group and decimal separators follow the current culture:
            // under en-US, "1,234.50" parses as 1234.50, but the same string means something else
            // under a culture that uses a comma as the decimal separator.
            var value = propertyValue is null ? Expression.Constant(defaultValue, property.PropertyType) : Expression.Constant(decimal.Parse(propertyValue, NumberStyles.Number, CultureInfo.CurrentCulture), property.PropertyType);
            return GetLambda<T>(property, value, defaultValue, comparisonType);
        }

        public static Expression<Func<T, bool>> CompareLong<T>(PropertyInfo property, string propertyValue,
            ComparisonTypes comparisonType) where T : EntityBase
        {
            var value = propertyValue is null ? Expression.Constant(0L, property.PropertyType) : Expression.Constant(long.Parse(propertyValue), property.PropertyType);
            return GetLambda<T>(property, value, 0L, comparisonType);
        }

        public static Expression<Func<T, bool>> CompareInt<T>(PropertyInfo property, string propertyValue,
            ComparisonTypes comparisonType) where T : EntityBase
        {
            // int.Parse rejects fractional text such as "5.0" with FormatException.
            var value = propertyValue is null ? Expression.Constant(0, property.PropertyType) : Expression.Constant(int.Parse(propertyValue), property.PropertyType);
            return GetLambda<T>(property, value, 0, comparisonType);
        }

        public static Expression<Func<T, bool>> CompareDate<T>(PropertyInfo property, string propertyValue,
            ComparisonTypes comparisonType) where T : EntityBase
        {
            var defaultValue = DateTime.MinValue;
            var value = propertyValue is null ? Expression.Constant(defaultValue, property.PropertyType) : Expression.Constant(DateTime.ParseExact(propertyValue, DateTimeFormat, CultureInfo.CurrentCulture), property.PropertyType);
            return GetLambda<T>(property, value, defaultValue, comparisonType);
        }

        /// <summary>
        /// Filters strings with string.Compare(column ?? "", value, OrdinalIgnoreCase) tested
        /// against zero. GreaterThan matches columns that sort after the value: for column "apple"
        /// and value "Banana", the compare is negative, so only LessThan matches. Null columns
        /// become "", which sorts before any non-empty value.
        /// </summary>
        public static Expression<Func<T, bool>> CompareString<T>(PropertyInfo property, string propertyValue,
            ComparisonTypes comparisonType) where T : EntityBase
        {
            var defaultValue = string.Empty;
            var value = propertyValue is null ? Expression.Constant(defaultValue, property.PropertyType) : Expression.Constant(propertyValue, property.PropertyType);
            var parameter = Expression.Parameter(typeof(T));
            var coalesceExp = Expression.Coalesce(Expression.Property(parameter, property.Name),
                Expression.Constant(defaultValue, property.PropertyType));

            var compareMethod = typeof(string).GetMethod("Compare", new[] { typeof(string), typeof(string), typeof(StringComparison) });
            var cmpExp = Expression.Call(compareMethod, coalesceExp, value, Expression.Constant(StringComparison.OrdinalIgnoreCase));
            var zeroConst = Expression.Constant(0);

            var body = GetComparisonCondition(cmpExp, zeroConst, comparisonType);
            return Expression.Lambda<Func<T, bool>>(body, parameter);
        }

        public static Expression<Func<T, bool>> CompareBool<T>(PropertyInfo property, string propertyValue,
            ComparisonTypes comparisonType) where T : EntityBase
        {
            // bool.Parse accepts "true" or "false" in any case; "1" or "yes" throws
            // FormatException.
            var value = propertyValue is null ? Expression.Constant(false, property.PropertyType) : Expression.Constant(bool.Parse(propertyValue), property.PropertyType);
            // Booleans become bytes (false 0, true 1) so that ordering works: GreaterThan with
            // "false" matches only true rows.
            var convertedValue = Expression.Convert(value, typeof(byte));

            var parameter = Expression.Parameter(typeof(T));
            BinaryExpression condition;
            if (property.PropertyType.IsNullable())
            {
                var coalesceExp = Expression.Coalesce(Expression.Property(parameter, property.Name),
                    Expression.Constant(false, property.PropertyType));
                condition = GetComparisonCondition(Expression.Convert(coalesceExp, typeof(byte)), convertedValue,
                    comparisonType);
            }
            else
            {
                condition = GetComparisonCondition(
                    Expression.Convert(Expression.Property(parameter, property.Name), typeof(byte)), convertedValue,
                    comparisonType);
            }

            return Expression.Lambda<Func<T, bool>>(condition, parameter);
        }

        /// <summary>
        /// Shared by every comparator; a ComparisonTypes value outside the three named members
        /// throws NotSupportedException.
        /// </summary>
        private static BinaryExpression GetComparisonCondition(Expression left, Expression right, ComparisonTypes comparisonType)
        {
            return comparisonType switch
            {
                ComparisonTypes.Equal => Expression.Equal(left, right),
                ComparisonTypes.GreaterThan => Expression.GreaterThan(left, right),
                ComparisonTypes.LessThan => Expression.LessThan(left, right),
                _ => throw new NotSupportedException()
            };
        }

        /// <summary>
        /// Builds the predicate for numeric and date properties. A nullable column is coalesced to
        /// defaultValue first. For an int? column and GreaterThan "-1", a null row becomes 0 &gt;
        /// -1 and is therefore included.
        /// </summary>
        private static Expression<Func<T, bool>> GetLambda<T>(PropertyInfo property, ConstantExpression incomingValue,
            object defaultValue, ComparisonTypes comparisonType) where T : EntityBase
        {
            var parameter = Expression.Parameter(typeof(T));
            BinaryExpression condition;
            if (property.PropertyType.IsNullable())
            {
                var coalesceExp = Expression.Coalesce(Expression.Property(parameter, property.Name), Expression.Constant(defaultValue, property.PropertyType));
                condition = GetComparisonCondition(coalesceExp, incomingValue, comparisonType);
            }
            else
            {
                // The incoming constant was already typed as the property type, so both operands
                // match without conversion.
                condition = GetComparisonCondition(Expression.Property(parameter, property.Name), incomingValue, comparisonType);
            }
            return Expression.Lambda<Func<T, bool>>(condition, new[] { parameter });
        }
    }

    /// <summary>
    /// Entry point for building typed predicates. The generic T fixes the entity type for the
    /// comparator table, so each entity type gets its own static table.
    /// </summary>
    public static class PaginationExpressions<T> where T : EntityBase
    {
        /// <summary>
        /// Rebinds one expression node to another. And and Or use it to make two independently
        /// built lambdas share a single parameter.
        /// </summary>
        private class ReplaceExpressionVisitor : ExpressionVisitor
        {
            private readonly Expression _oldValue;
            private readonly Expression _newValue;
            public ReplaceExpressionVisitor(Expression oldValue, Expression newValue)
            {
                _oldValue = oldValue;
                _newValue = newValue;
            }
            public override Expression? Visit(Expression? node)
            {
                // Matching is by reference, and a matched node is returned without visiting its
                // children.
                if (node == _oldValue) return _newValue;

                return base.Visit(node);
            }
        }

        /// <summary>
        /// Keys are non-nullable types only; nullable columns reach the same comparator after
        /// GetNotNullableType strips them. Enums are not keys, because any enum type takes the
        /// CompareEnum path.
        /// </summary>
        private static readonly Dictionary<Type, Func<PropertyInfo, string, PaginationComparators.ComparisonTypes, Expression<Func<T, bool>>>>
            ComparisonMethods = new()
            {
                {typeof(string), PaginationComparators.CompareString<T>},
                {typeof(int), PaginationComparators.CompareInt<T>},
                {typeof(decimal), PaginationComparators.CompareDecimal<T>},
                {typeof(DateTime), PaginationComparators.CompareDate<T>},
                {typeof(long), PaginationComparators.CompareLong<T>},
                {typeof(byte), PaginationComparators.CompareByte<T>},
                {typeof(bool), PaginationComparators.CompareBool<T>}
            };

        public static Expression<Func<T, bool>> Equal(PropertyInfo property, string propertyValue)
        {
            return GetComparator(property, propertyValue, PaginationComparators.ComparisonTypes.Equal);
        }

        public static Expression<Func<T, bool>> GreaterThan(PropertyInfo property, string propertyValue)
        {
            return GetComparator(property, propertyValue, PaginationComparators.ComparisonTypes.GreaterThan);
        }

        public static Expression<Func<T, bool>> LessThan(PropertyInfo property, string propertyValue)
        {
            return GetComparator(property, propertyValue, PaginationComparators.ComparisonTypes.LessThan);
        }

        /// <summary>
        /// Each input lambda has its own ParameterExpression. Both bodies are rewritten onto one
        /// fresh parameter; combining them as they stand would leave references to parameters that
        /// the new lambda does not declare. AndAlso short-circuits in the same way as &amp;&amp;.
        /// </summary>
        public static Expression<Func<T, bool>> And(Expression<Func<T, bool>> expr1, Expression<Func<T, bool>> expr2)
        {
            var parameter = Expression.Parameter(typeof(T));
            var leftVisitor = new ReplaceExpressionVisitor(expr1.Parameters[0], parameter);
            var left = leftVisitor.Visit(expr1.Body);
            var rightVisitor = new ReplaceExpressionVisitor(expr2.Parameters[0], parameter);
            var right = rightVisitor.Visit(expr2.Body);
            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(left, right), parameter);
        }

        /// <summary>
        /// Same parameter merge as And, joined with OrElse instead.
        /// </summary>
        public static Expression<Func<T, bool>> Or(Expression<Func<T, bool>> expr1, Expression<Func<T, bool>> expr2)
        {
            var parameter = Expression.Parameter(typeof(T));
            var leftVisitor = new ReplaceExpressionVisitor(expr1.Parameters[0], parameter);
            var left = leftVisitor.Visit(expr1.Body);
            var rightVisitor = new ReplaceExpressionVisitor(expr2.Parameters[0], parameter);
            var right = rightVisitor.Visit(expr2.Body);
            return Expression.Lambda<Func<T, bool>>(Expression.OrElse(left, right), parameter);
        }

        private static Expression<Func<T, bool>> GetComparator(PropertyInfo property, string propertyValue, PaginationComparators.ComparisonTypes comparisonType)
        {
            // GetNotNullableType throws NotSupportedException itself for a type that is neither in
            // its table nor an enum.
            var propType = property.PropertyType.GetNotNullableType();
            if (ComparisonMethods.ContainsKey(propType))
            {
                return ComparisonMethods[propType].Invoke(property, propertyValue, comparisonType);
            }

            // Nullable enums arrive here already unwrapped, so a single check covers both forms.
            if (propType.IsEnum)
            {
                return PaginationComparators.CompareEnum<T>(property, propertyValue, comparisonType);
            }

            throw new NotSupportedException($"The type {propType.Name} of the property {property.Name} for the comparison by Expression is not supported.");
        }
    }

    /// <summary>
    /// Sorts by a property named at runtime, so callers can pass a sort field as a string.
    /// </summary>
    public static class PaginationExtensions
    {
        public static IOrderedQueryable<T> OrderBy<T>(this IQueryable<T> query, string propertyName) where T : class
        {
            return query.GetOrderedQueryable("OrderBy", propertyName);
        }

        public static IOrderedQueryable<T> OrderByDescending<T>(this IQueryable<T> query, string propertyName) where T : class
        {
            return query.GetOrderedQueryable("OrderByDescending", propertyName);
        }

        public static IOrderedQueryable<T> ThenBy<T>(this IOrderedQueryable<T> query, string propertyName) where T : class
        {
            return query.GetOrderedQueryable("ThenBy", propertyName);
        }

        public static IOrderedQueryable<T> ThenByDescending<T>(this IOrderedQueryable<T> query, string propertyName) where T : class
        {
            return query.GetOrderedQueryable("ThenByDescending", propertyName);
        }

        private static IOrderedQueryable<T> GetOrderedQueryable<T>(this IQueryable<T> query, string methodName, string propertyName) where T : class
        {
            var arg = Expression.Parameter(typeof(T), "x");
            // A dotted path such as "Customer.Name" folds into x.Customer.Name, one member access
            // per segment; a segment that names no member throws ArgumentException.
            var property = propertyName.Split('.').Aggregate((Expression)arg, Expression.PropertyOrField);
            // The Queryable method is resolved by name with type arguments T and the key type.
            // ThenBy variants resolve only when query.Expression is typed as an ordered queryable,
            // as the result of an earlier OrderBy call is.
            return (IOrderedQueryable<T>)query.Provider.CreateQuery(Expression.Call(typeof(Queryable), methodName, new[] { typeof(T), property.Type },
                query.Expression, Expression.Lambda(property, arg)));
        }
    }

    public static class PaginationReflection
    {
        /// <summary>
        /// Holds one name-to-property map per type, built on first use and only read afterwards.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, Dictionary<string, PropertyInfo>> Cache = new();
        public static PropertyInfo? GetCachedProperty<T>(string propertyName)
        {
            var type = typeof(T);
            // Names are keyed case-insensitively, so "username" finds UserName; a type with two
            // public properties whose names differ only by case makes ToDictionary throw.
            var propDict = Cache.GetOrAdd(type,
                t => t.GetProperties(BindingFlags.Public | BindingFlags.Instance).ToDictionary(x => x.Name, StringComparer.OrdinalIgnoreCase));

            // Returns null for an unknown name; the caller must check it before building a
            // comparator.
            return propDict.TryGetValue(propertyName, out var prop) ? prop : null;
        }
        /// <summary>
        /// Maps each supported type, nullable or not, to its non-nullable form, which is also the
        /// key used in ComparisonMethods.
        /// </summary>
        private static readonly Dictionary<Type, Type> ClearedTypes = new()
        {
            {typeof(string), typeof(string)},
            {typeof(int), typeof(int)},
            {typeof(int?), typeof(int)},
            {typeof(decimal), typeof(decimal)},
            {typeof(decimal?), typeof(decimal)},
            {typeof(DateTime), typeof(DateTime)},
            {typeof(DateTime?), typeof(DateTime)},
            {typeof(long), typeof(long)},
            {typeof(long?), typeof(long)},
            {typeof(byte), typeof(byte)},
            {typeof(byte?), typeof(byte)},
            {typeof(bool), typeof(bool)},
            {typeof(bool?), typeof(bool)},
        };
        /// <summary>
        /// True only for Nullable&lt;T&gt; value types; string returns false, which is why
        /// CompareString coalesces unconditionally rather than checking this.
        /// </summary>
        public static bool IsNullable(this Type type) => Nullable.GetUnderlyingType(type) != null;
        public static Type GetNotNullableType(this Type type)
        {
            Type newType;
            var result = ClearedTypes.TryGetValue(type, out newType);
            if (result)
            {
                return newType;
            }

            // A nullable enum is not in the table, so it maps to its underlying enum type here.
            if ((Nullable.GetUnderlyingType(type) ?? type).IsEnum)
            {
                return Nullable.GetUnderlyingType(type) ?? type;
            }

            // Reached for types outside the table that are not enums, such as Guid or double.
            throw new NotSupportedException("The type " + type.Name + " is not supported.");
        }
    }
    /// <summary>
    /// Hides the route's "version" parameter from each operation's parameters. The name match is
    /// exact and case-sensitive, and only the first match is removed.
    /// </summary>
    public class RemoveVersionFromParameter : IOperationFilter
    {
        public void Apply(OpenApiOperation operation, OperationFilterContext context)
        {
            var versionParameter = operation.Parameters.Where(p => p.Name == "version").FirstOrDefault();
            if (versionParameter is not null)
                operation.Parameters.Remove(versionParameter);

        }
    }
    /// <summary>
    /// Substitutes the document version into path keys: with Info.Version "1",
    /// "/api/v{version}/users" becomes "/api/v1/users".
    /// </summary>
    public class ReplaceVersionWithExactValueInPath : IDocumentFilter
    {
        public void Apply(OpenApiDocument swaggerDoc, DocumentFilterContext context)
        {
            // A new collection is filled rather than rekeying entries while enumerating; two paths
            // that become identical after substitution make Add throw.
            OpenApiPaths? paths = new OpenApiPaths();
            foreach (var path in swaggerDoc.Paths)
            {
                paths.Add(path.Key.Replace("v{version}", swaggerDoc.Info.Version), path.Value);
            }
            swaggerDoc.Paths = paths;
        }
    }

}
