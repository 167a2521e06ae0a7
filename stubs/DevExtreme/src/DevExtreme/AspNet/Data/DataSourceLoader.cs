// Stand-in for DevExtreme.AspNet.Data.DataSourceLoader (DevExtreme.AspNet.Data): applies a grid's
// load options to a collection. On an Entity Framework query, filter, sort and paging become part of
// the query; groups are made from the loaded rows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using DevExtreme.AspNet.Data.ResponseModel;
using DevExtreme.AspNet.Mvc;

namespace DevExtreme.AspNet.Data
{
    public static class DataSourceLoader
    {
        public static LoadResult Load<T>(IEnumerable<T> source, DataSourceLoadOptions options)
        {
            options = options ?? new DataSourceLoadOptions();
            var query = source as IQueryable<T> ?? source.AsQueryable();
            var result = new LoadResult();

            var filter = FilterBuilder.Build<T>(options);
            if (filter != null)
                query = query.Where(filter);
            if (options.RequireTotalCount)
                result.TotalCount = query.Count();

            // Rows are ordered by their group keys first, then as the grid sorts them.
            var sorting = options.Group.Concat(options.Sort).ToList();
            if (sorting.Count > 0)
                query = Sort(query, sorting);
            else if (options.Skip > 0 || options.Take > 0)
                query = OrderForPaging(query);

            if (options.Group.Length == 0)
            {
                result.Data = Page(query, options).ToList();
                return result;
            }
            var groups = GroupRows(query.ToList(), options.Group, 0);
            result.Data = Page(groups.AsQueryable(), options).ToList();
            return result;
        }

        private static IQueryable<T> Sort<T>(IQueryable<T> query, IList<SortingInfo> sorting)
        {
            var row = Expression.Parameter(typeof(T), "row");
            for (int i = 0; i < sorting.Count; i++)
            {
                var key = FilterBuilder.Member(row, sorting[i].Selector);
                string method = (i == 0 ? "OrderBy" : "ThenBy") + (sorting[i].Desc ? "Descending" : string.Empty);
                var call = Expression.Call(typeof(Queryable), method, new[] { typeof(T), key.Type }, query.Expression, Expression.Quote(Expression.Lambda(key, row)));
                query = query.Provider.CreateQuery<T>(call);
            }
            return query;
        }

        /// <summary>
        /// Entity Framework pages only sorted queries. A query sorted by the caller before a Take
        /// keeps that order and is paged after loading; an unsorted one is sorted by its Id (or
        /// its first plain property).
        /// </summary>
        private static IQueryable<T> OrderForPaging<T>(IQueryable<T> query)
        {
            if (query is EnumerableQuery || IsSort(query.Expression))
                return query;

            for (var step = query.Expression as MethodCallExpression; step != null; step = step.Arguments[0] as MethodCallExpression)
            {
                if (IsSort(step))
                    return query.ToList().AsQueryable();
            }

            var properties = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance);
            var key = properties.FirstOrDefault(p => string.Equals(p.Name, "Id", StringComparison.OrdinalIgnoreCase))
                ?? properties.FirstOrDefault(p => IsPlain(Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType));
            return key == null ? query : Sort(query, new[] { new SortingInfo { Selector = key.Name } });
        }

        private static bool IsSort(Expression expression)
        {
            var call = expression as MethodCallExpression;
            return call != null && call.Method.DeclaringType == typeof(Queryable)
                && (call.Method.Name.StartsWith("OrderBy") || call.Method.Name.StartsWith("ThenBy"));
        }

        private static bool IsPlain(Type type)
        {
            return type.IsPrimitive || type == typeof(string) || type == typeof(DateTime) || type == typeof(decimal) || type == typeof(Guid);
        }

        private static IQueryable<T> Page<T>(IQueryable<T> query, DataSourceLoadOptions options)
        {
            if (options.Skip > 0)
                query = query.Skip(options.Skip);
            if (options.Take > 0)
                query = query.Take(options.Take);
            return query;
        }

        /// <summary>
        /// One level of groups in the order of the sorted rows; the last level holds the rows.
        /// </summary>
        private static List<Group> GroupRows<T>(IEnumerable<T> rows, SortingInfo[] levels, int level)
        {
            var row = Expression.Parameter(typeof(T), "row");
            var key = Expression.Lambda<Func<T, object>>(Expression.Convert(FilterBuilder.Member(row, levels[level].Selector), typeof(object)), row).Compile();
            bool last = level == levels.Length - 1;

            var groups = new List<Group>();
            foreach (var rowsOfKey in rows.GroupBy(key))
            {
                IList items = last ? (IList)rowsOfKey.ToList() : GroupRows(rowsOfKey, levels, level + 1);
                groups.Add(new Group
                {
                    Key = rowsOfKey.Key,
                    Items = last && !levels[level].IsExpanded ? null : items,
                    Count = items.Count
                });
            }
            return groups;
        }
    }
}
