// Stand-in for the filter compiler inside DevExtreme.AspNet.Data: turns the grid's filter array and
// search into a LINQ predicate, so that on an Entity Framework query the database does the filtering.
using System;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using DevExtreme.AspNet.Mvc;
using Newtonsoft.Json.Linq;

namespace DevExtreme.AspNet.Data
{
    internal static class FilterBuilder
    {
        /// <summary>
        /// The filter and the search together, or null when the grid asks for neither.
        /// </summary>
        internal static Expression<Func<T, bool>> Build<T>(DataSourceLoadOptions options)
        {
            var row = Expression.Parameter(typeof(T), "row");
            Expression body = null;

            var filter = options.Filter as JArray;
            if (filter != null && filter.Count > 0)
                body = Compile(filter, row);

            var searchValue = options.SearchValue;
            if (searchValue != null && searchValue.Type != JTokenType.Null && (string)searchValue != string.Empty)
            {
                Expression search = null;
                foreach (var field in options.SearchExpr)
                {
                    var test = Compare(Member(row, field), options.SearchOperation, searchValue);
                    search = search == null ? test : Expression.OrElse(search, test);
                }
                if (search != null)
                    body = body == null ? search : Expression.AndAlso(body, search);
            }

            return body == null ? null : Expression.Lambda<Func<T, bool>>(body, row);
        }

        /// <summary>
        /// A property path such as "Name" or "Person.Name"; names match regardless of case.
        /// </summary>
        internal static Expression Member(Expression row, string path)
        {
            foreach (var name in path.Split('.'))
                row = Expression.PropertyOrField(row, name);
            return row;
        }

        /// <summary>
        /// ["field", "op", value], ["field", value] (meaning "="), ["!", filter], or filters joined
        /// by "and"/"or" (joined by "and" where nothing stands between them).
        /// </summary>
        private static Expression Compile(JArray node, ParameterExpression row)
        {
            if (node.Count == 2 && IsText(node[0], "!"))
                return Expression.Not(Compile((JArray)node[1], row));

            if (node[0] is JArray)
            {
                Expression result = null;
                bool or = false;
                foreach (var item in node)
                {
                    var part = item as JArray;
                    if (part == null)
                    {
                        or = IsText(item, "or");
                        continue;
                    }
                    var test = Compile(part, row);
                    result = result == null ? test : or ? Expression.OrElse(result, test) : Expression.AndAlso(result, test);
                }
                return result;
            }

            var member = Member(row, (string)node[0]);
            return node.Count == 2 ? Compare(member, "=", node[1]) : Compare(member, (string)node[1], node[2]);
        }

        private static Expression Compare(Expression member, string operation, JToken value)
        {
            operation = operation.ToLowerInvariant();
            switch (operation)
            {
                case "contains":
                case "notcontains":
                case "startswith":
                case "endswith":
                    return CompareText(member, operation, value);
            }
            if (member.Type == typeof(string))
                return CompareString(member, operation, value);

            var type = Nullable.GetUnderlyingType(member.Type) ?? member.Type;
            var converted = ConvertValue(value, type);
            var valueType = member.Type;
            if (converted == null && type == member.Type && type.IsValueType)
            {
                // A null compared with a field that cannot be null.
                valueType = typeof(Nullable<>).MakeGenericType(type);
                member = Expression.Convert(member, valueType);
            }
            var constant = Value(converted, valueType);
            if (type.IsEnum)
            {
                // Enums have no < or >; their numbers have.
                var number = Enum.GetUnderlyingType(type);
                if (valueType != type)
                    number = typeof(Nullable<>).MakeGenericType(number);
                member = Expression.Convert(member, number);
                constant = Expression.Convert(constant, number);
            }
            return Relation(operation, member, constant);
        }

        /// <summary>
        /// Strings compare regardless of case for = and &lt;&gt;.
        /// </summary>
        private static Expression CompareString(Expression member, string operation, JToken value)
        {
            var text = value == null || value.Type == JTokenType.Null ? null : (string)value;
            var isNull = Expression.Equal(member, Expression.Constant(null, typeof(string)));
            if (text == null)
            {
                if (operation == "=")
                    return isNull;
                if (operation == "<>")
                    return Expression.Not(isNull);
                return Expression.Constant(false);
            }

            var lower = Expression.Call(member, typeof(string).GetMethod("ToLower", Type.EmptyTypes));
            var wanted = Value(text.ToLower(), typeof(string));
            if (operation == "=")
                return Expression.AndAlso(Expression.Not(isNull), Expression.Equal(lower, wanted));
            if (operation == "<>")
                return Expression.OrElse(isNull, Expression.NotEqual(lower, wanted));

            var compare = Expression.Call(typeof(string).GetMethod("Compare", new[] { typeof(string), typeof(string) }), member, Value(text, typeof(string)));
            return Relation(operation, compare, Expression.Constant(0));
        }

        /// <summary>
        /// contains, notcontains, startswith, endswith: regardless of case; a field that is not a
        /// string is compared as its text.
        /// </summary>
        private static Expression CompareText(Expression member, string operation, JToken value)
        {
            var text = value == null || value.Type == JTokenType.Null ? string.Empty : (string)value;
            Expression isNull = null;
            if (!member.Type.IsValueType || Nullable.GetUnderlyingType(member.Type) != null)
                isNull = Expression.Equal(member, Expression.Constant(null, member.Type));

            Expression asText = member.Type == typeof(string) ? member : Expression.Call(member, member.Type.GetMethod("ToString", Type.EmptyTypes));
            var lower = Expression.Call(asText, typeof(string).GetMethod("ToLower", Type.EmptyTypes));
            string method = operation == "startswith" ? "StartsWith" : operation == "endswith" ? "EndsWith" : "Contains";
            Expression test = Expression.Call(lower, typeof(string).GetMethod(method, new[] { typeof(string) }), Value(text.ToLower(), typeof(string)));

            if (operation == "notcontains")
                return isNull == null ? Expression.Not(test) : Expression.OrElse(isNull, Expression.Not(test));
            return isNull == null ? test : Expression.AndAlso(Expression.Not(isNull), test);
        }

        private static Expression Relation(string operation, Expression left, Expression right)
        {
            switch (operation)
            {
                case "=":
                    return Expression.Equal(left, right);
                case "<>":
                    return Expression.NotEqual(left, right);
                case "<":
                    return Expression.LessThan(left, right);
                case ">":
                    return Expression.GreaterThan(left, right);
                case "<=":
                    return Expression.LessThanOrEqual(left, right);
                case ">=":
                    return Expression.GreaterThanOrEqual(left, right);
            }
            throw new NotSupportedException("Unknown filter operation '" + operation + "'.");
        }

        /// <summary>
        /// The grid's value as the field's type; dates come as text, e.g. "2024/01/31 00:00:00".
        /// </summary>
        private static object ConvertValue(JToken value, Type type)
        {
            if (value == null || value.Type == JTokenType.Null)
                return null;

            var raw = ((JValue)value).Value;
            var text = Convert.ToString(raw, CultureInfo.InvariantCulture);
            if (type.IsEnum)
                return value.Type == JTokenType.Integer ? Enum.ToObject(type, raw) : Enum.Parse(type, text, true);
            if (type == typeof(Guid))
                return Guid.Parse(text);
            if (type == typeof(DateTime))
                return DateTime.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(DateTimeOffset))
                return DateTimeOffset.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(TimeSpan))
                return TimeSpan.Parse(text, CultureInfo.InvariantCulture);
            return Convert.ChangeType(raw, type, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A value read through a field, so that Entity Framework sends it as a query parameter.
        /// </summary>
        private static Expression Value(object value, Type type)
        {
            var holder = Activator.CreateInstance(typeof(Holder<>).MakeGenericType(type), new[] { value });
            return Expression.Field(Expression.Constant(holder), "Value");
        }

        private static bool IsText(JToken token, string text)
        {
            return token.Type == JTokenType.String && string.Equals((string)token, text, StringComparison.OrdinalIgnoreCase);
        }

        private class Holder<TValue>
        {
            public readonly TValue Value;

            public Holder(TValue value)
            {
                Value = value;
            }
        }
    }
}
