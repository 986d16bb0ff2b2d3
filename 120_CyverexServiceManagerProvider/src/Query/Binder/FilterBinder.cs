using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.AspNet.OData.Query;
using Microsoft.OData;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;
using Newtonsoft.Json.Linq;

using Cyverex.ServiceManager.Schema.Contracts.Models;

namespace Cyverex.ServiceManager.Provider.Query.Binder
{
    /// <summary>
    /// Binds a parsed $filter clause to a predicate over items held in memory. Property values are
    /// read by name (GraphObject.Get for graph items, JSON objects, dictionaries and public
    /// properties otherwise), so the same filter runs on graph objects and plain classes. Values
    /// are compared the way the storage compares them: numbers by value, dates as points in time,
    /// enums by member name, strings ordinally, and null equal only to null.
    /// </summary>
    internal class FilterBinder : QueryNodeVisitor<Expression>
    {
        private static readonly MethodInfo getValueMethod = typeof(FilterBinder).GetMethod(nameof(GetValue), BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly MethodInfo compareMethod = typeof(FilterBinder).GetMethod(nameof(CompareValues), BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly MethodInfo functionMethod = typeof(FilterBinder).GetMethod(nameof(CallFunction), BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly MethodInfo arithmeticMethod = typeof(FilterBinder).GetMethod(nameof(Arithmetic), BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly MethodInfo anyMethod = typeof(FilterBinder).GetMethod(nameof(AnyItem), BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly MethodInfo allMethod = typeof(FilterBinder).GetMethod(nameof(AllItems), BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly MethodInfo inMethod = typeof(FilterBinder).GetMethod(nameof(InValues), BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly MethodInfo hasMethod = typeof(FilterBinder).GetMethod(nameof(HasFlag), BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly MethodInfo isTrueMethod = typeof(FilterBinder).GetMethod(nameof(IsTrue), BindingFlags.NonPublic | BindingFlags.Static);

        private readonly Dictionary<string, ParameterExpression> rangeVariables = new(StringComparer.Ordinal);

        private FilterBinder()
        {
        }

        /// <summary>
        /// Returns a lambda "item => bool" for the clause, its parameter typed filterType.
        /// </summary>
        public static Expression Bind(FilterClause filterClause, Type filterType, IEdmModel model, ODataQuerySettings querySettings)
        {
            if (filterClause == null) throw new ArgumentNullException(nameof(filterClause));
            if (filterType == null) throw new ArgumentNullException(nameof(filterType));

            var binder = new FilterBinder();
            var item = Expression.Parameter(filterType, filterClause.RangeVariable?.Name ?? "$it");
            binder.rangeVariables[item.Name] = item;

            var body = Expression.Call(isTrueMethod, binder.Bind(filterClause.Expression));

            return Expression.Lambda(typeof(Func<,>).MakeGenericType(filterType, typeof(bool)), body, item);
        }

        private Expression Bind(QueryNode node)
        {
            var expression = node.Accept(this);
            return expression.Type == typeof(object) ? expression : Expression.Convert(expression, typeof(object));
        }

        private Expression BindSource(QueryNode source)
        {
            // A property with no source is read from the item itself.
            return source == null ? RangeVariable("$it") : Bind(source);
        }

        private Expression BindProperty(QueryNode source, string name)
        {
            return Expression.Call(getValueMethod, BindSource(source), Expression.Constant(name));
        }

        public override Expression Visit(ConstantNode nodeIn)
        {
            return Expression.Constant(nodeIn.Value, typeof(object));
        }

        public override Expression Visit(CollectionConstantNode nodeIn)
        {
            return Expression.Constant(nodeIn.Collection.Select(item => item.Value).ToArray(), typeof(object));
        }

        public override Expression Visit(ConvertNode nodeIn)
        {
            return Bind(nodeIn.Source);
        }

        public override Expression Visit(ResourceRangeVariableReferenceNode nodeIn)
        {
            return RangeVariable(nodeIn.Name);
        }

        public override Expression Visit(NonResourceRangeVariableReferenceNode nodeIn)
        {
            return RangeVariable(nodeIn.Name);
        }

        private Expression RangeVariable(string name)
        {
            if (!rangeVariables.TryGetValue(name, out var parameter))
            {
                // The implicit "$it" is the outermost item.
                parameter = rangeVariables.Values.First();
            }

            return Expression.Convert(parameter, typeof(object));
        }

        public override Expression Visit(SingleValuePropertyAccessNode nodeIn) => BindProperty(nodeIn.Source, nodeIn.Property.Name);

        public override Expression Visit(SingleValueOpenPropertyAccessNode nodeIn) => BindProperty(nodeIn.Source, nodeIn.Name);

        public override Expression Visit(SingleComplexNode nodeIn) => BindProperty(nodeIn.Source, nodeIn.Property.Name);

        public override Expression Visit(SingleNavigationNode nodeIn) => BindProperty(nodeIn.Source, nodeIn.NavigationProperty.Name);

        public override Expression Visit(CollectionPropertyAccessNode nodeIn) => BindProperty(nodeIn.Source, nodeIn.Property.Name);

        public override Expression Visit(CollectionOpenPropertyAccessNode nodeIn) => BindProperty(nodeIn.Source, nodeIn.Name);

        public override Expression Visit(CollectionComplexNode nodeIn) => BindProperty(nodeIn.Source, nodeIn.Property.Name);

        public override Expression Visit(CollectionNavigationNode nodeIn) => BindProperty(nodeIn.Source, nodeIn.NavigationProperty.Name);

        public override Expression Visit(SingleResourceCastNode nodeIn) => Bind(nodeIn.Source);

        public override Expression Visit(CollectionResourceCastNode nodeIn) => Bind(nodeIn.Source);

        public override Expression Visit(UnaryOperatorNode nodeIn)
        {
            var operand = Bind(nodeIn.Operand);

            return nodeIn.OperatorKind == UnaryOperatorKind.Not
                ? Expression.Convert(Expression.Not(Expression.Call(isTrueMethod, operand)), typeof(object))
                : Expression.Call(arithmeticMethod, Expression.Constant(BinaryOperatorKind.Subtract), Expression.Constant(0, typeof(object)), operand);
        }

        public override Expression Visit(BinaryOperatorNode nodeIn)
        {
            var left = Bind(nodeIn.Left);
            var right = Bind(nodeIn.Right);

            switch (nodeIn.OperatorKind)
            {
                case BinaryOperatorKind.And:
                    return Expression.Convert(Expression.AndAlso(Expression.Call(isTrueMethod, left), Expression.Call(isTrueMethod, right)), typeof(object));
                case BinaryOperatorKind.Or:
                    return Expression.Convert(Expression.OrElse(Expression.Call(isTrueMethod, left), Expression.Call(isTrueMethod, right)), typeof(object));
                case BinaryOperatorKind.Has:
                    return Expression.Convert(Expression.Call(hasMethod, left, right), typeof(object));
                case BinaryOperatorKind.Equal:
                case BinaryOperatorKind.NotEqual:
                case BinaryOperatorKind.GreaterThan:
                case BinaryOperatorKind.GreaterThanOrEqual:
                case BinaryOperatorKind.LessThan:
                case BinaryOperatorKind.LessThanOrEqual:
                    return Expression.Convert(Expression.Call(compareMethod, Expression.Constant(nodeIn.OperatorKind), left, right), typeof(object));
                default:
                    return Expression.Call(arithmeticMethod, Expression.Constant(nodeIn.OperatorKind), left, right);
            }
        }

        public override Expression Visit(InNode nodeIn)
        {
            return Expression.Convert(Expression.Call(inMethod, Bind(nodeIn.Left), Bind(nodeIn.Right)), typeof(object));
        }

        public override Expression Visit(SingleValueFunctionCallNode nodeIn)
        {
            var arguments = Expression.NewArrayInit(typeof(object), nodeIn.Parameters.Select(Bind));
            return Expression.Call(functionMethod, Expression.Constant(nodeIn.Name), arguments);
        }

        public override Expression Visit(AnyNode nodeIn) => BindLambda(nodeIn, anyMethod);

        public override Expression Visit(AllNode nodeIn) => BindLambda(nodeIn, allMethod);

        private Expression BindLambda(LambdaNode nodeIn, MethodInfo method)
        {
            var source = Bind(nodeIn.Source);

            // "any()" with no lambda only asks whether the collection holds an item.
            if (nodeIn.CurrentRangeVariable == null)
            {
                return Expression.Convert(Expression.Call(method, source, Expression.Constant(null, typeof(Func<object, bool>))), typeof(object));
            }

            var parameter = Expression.Parameter(typeof(object), nodeIn.CurrentRangeVariable.Name);
            rangeVariables[parameter.Name] = parameter;

            var body = Expression.Call(isTrueMethod, Bind(nodeIn.Body));
            var lambda = Expression.Lambda<Func<object, bool>>(body, parameter);

            rangeVariables.Remove(parameter.Name);

            return Expression.Convert(Expression.Call(method, source, lambda), typeof(object));
        }

        private static bool IsTrue(object value)
        {
            return value is bool b && b;
        }

        private static object GetValue(object source, string name)
        {
            switch (source)
            {
                case null:
                    return null;
                case GraphObject graph:
                    return graph.Get(name);
                case JObject json:
                    return Normalize(json.GetValue(name, StringComparison.OrdinalIgnoreCase));
                case IDictionary<string, object> dictionary:
                    return dictionary.TryGetValue(name, out var value) ? value : null;
                default:
                    var property = source.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    return property?.GetValue(source);
            }
        }

        private static object Normalize(object value)
        {
            return value is JValue json ? json.Value : value;
        }

        /// <summary>
        /// Turns a value into a form two sides can be compared in: numbers as decimal or double,
        /// dates as DateTimeOffset, enum values and GUIDs as text.
        /// </summary>
        private static object Comparable(object value)
        {
            value = Normalize(value);

            switch (value)
            {
                case null:
                    return null;
                case ODataEnumValue enumValue:
                    return enumValue.Value;
                case Enum enumMember:
                    return enumMember.ToString();
                case Guid guid:
                    return guid.ToString();
                case DateTime dateTime:
                    return dateTime.Kind == DateTimeKind.Unspecified ? new DateTimeOffset(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc)) : new DateTimeOffset(dateTime);
                case Date date:
                    return new DateTimeOffset(date.Year, date.Month, date.Day, 0, 0, 0, TimeSpan.Zero);
                case float or double:
                    return Convert.ToDouble(value, CultureInfo.InvariantCulture);
                case byte or sbyte or short or ushort or int or uint or long or ulong or decimal:
                    return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
                default:
                    return value;
            }
        }

        private static int? Compare(object left, object right)
        {
            // Two plain strings compare with case; enum members and GUIDs against text without.
            var textual = Normalize(left) is string && Normalize(right) is string;
            left = Comparable(left);
            right = Comparable(right);

            if (left == null || right == null)
            {
                return left == right ? 0 : null;
            }

            if (left is decimal || left is double || right is decimal || right is double)
            {
                if (left is string || right is string)
                {
                    return string.CompareOrdinal(Convert.ToString(left, CultureInfo.InvariantCulture), Convert.ToString(right, CultureInfo.InvariantCulture));
                }

                if (left is double || right is double)
                {
                    return Convert.ToDouble(left, CultureInfo.InvariantCulture).CompareTo(Convert.ToDouble(right, CultureInfo.InvariantCulture));
                }

                return ((decimal)left).CompareTo((decimal)right);
            }

            if (left is DateTimeOffset leftDate && right is string rightText && DateTimeOffset.TryParse(rightText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsedRight))
            {
                return leftDate.CompareTo(parsedRight);
            }

            if (right is DateTimeOffset rightDate && left is string leftText && DateTimeOffset.TryParse(leftText, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsedLeft))
            {
                return parsedLeft.CompareTo(rightDate);
            }

            if (left is string || right is string)
            {
                return string.Compare(Convert.ToString(left, CultureInfo.InvariantCulture), Convert.ToString(right, CultureInfo.InvariantCulture),
                    textual ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
            }

            if (left.GetType() == right.GetType() && left is IComparable comparable)
            {
                return comparable.CompareTo(right);
            }

            return Equals(left, right) ? 0 : null;
        }

        private static bool CompareValues(BinaryOperatorKind kind, object left, object right)
        {
            var result = Compare(left, right);

            switch (kind)
            {
                case BinaryOperatorKind.Equal:
                    return result == 0;
                case BinaryOperatorKind.NotEqual:
                    return result != 0;
                case BinaryOperatorKind.GreaterThan:
                    return result > 0;
                case BinaryOperatorKind.GreaterThanOrEqual:
                    return result >= 0;
                case BinaryOperatorKind.LessThan:
                    return result < 0;
                case BinaryOperatorKind.LessThanOrEqual:
                    return result <= 0;
                default:
                    return false;
            }
        }

        private static object Arithmetic(BinaryOperatorKind kind, object left, object right)
        {
            left = Comparable(left);
            right = Comparable(right);

            if (left == null || right == null)
            {
                return null;
            }

            if (left is double || right is double)
            {
                var l = Convert.ToDouble(left, CultureInfo.InvariantCulture);
                var r = Convert.ToDouble(right, CultureInfo.InvariantCulture);

                switch (kind)
                {
                    case BinaryOperatorKind.Add: return l + r;
                    case BinaryOperatorKind.Subtract: return l - r;
                    case BinaryOperatorKind.Multiply: return l * r;
                    case BinaryOperatorKind.Divide: return l / r;
                    case BinaryOperatorKind.Modulo: return l % r;
                }
            }
            else if (left is decimal l && right is decimal r)
            {
                switch (kind)
                {
                    case BinaryOperatorKind.Add: return l + r;
                    case BinaryOperatorKind.Subtract: return l - r;
                    case BinaryOperatorKind.Multiply: return l * r;
                    case BinaryOperatorKind.Divide: return r == 0 ? null : l / r;
                    case BinaryOperatorKind.Modulo: return r == 0 ? null : l % r;
                }
            }

            throw new ODataException($"Operator '{kind}' is not supported for the values '{left}' and '{right}'");
        }

        private static bool HasFlag(object left, object right)
        {
            left = Normalize(left);
            right = Normalize(right);

            if (left is Enum leftEnum)
            {
                var name = right is ODataEnumValue enumValue ? enumValue.Value : Convert.ToString(right, CultureInfo.InvariantCulture);
                return Enum.TryParse(left.GetType(), name, true, out var flag) && leftEnum.HasFlag((Enum)flag);
            }

            // Flags held as text, e.g. "read, write", hold every name of the right side.
            var leftNames = Convert.ToString(Comparable(left), CultureInfo.InvariantCulture)?.Split(',').Select(item => item.Trim()) ?? Enumerable.Empty<string>();
            var rightNames = Convert.ToString(Comparable(right), CultureInfo.InvariantCulture)?.Split(',').Select(item => item.Trim()) ?? Enumerable.Empty<string>();

            return rightNames.All(name => leftNames.Contains(name, StringComparer.OrdinalIgnoreCase));
        }

        private static IEnumerable<object> AsSequence(object value)
        {
            value = Normalize(value);

            if (value == null || value is string)
            {
                return Enumerable.Empty<object>();
            }

            return value is IEnumerable sequence ? sequence.Cast<object>().Select(Normalize) : Enumerable.Empty<object>();
        }

        private static bool AnyItem(object source, Func<object, bool> predicate)
        {
            var items = AsSequence(source);
            return predicate == null ? items.Any() : items.Any(predicate);
        }

        private static bool AllItems(object source, Func<object, bool> predicate)
        {
            return AsSequence(source).All(predicate ?? (_ => true));
        }

        private static bool InValues(object value, object collection)
        {
            return AsSequence(collection).Any(item => Compare(value, item) == 0);
        }

        private static object CallFunction(string name, object[] arguments)
        {
            var values = arguments.Select(Normalize).ToArray();
            string Text(int index) => values.Length > index ? Convert.ToString(Comparable(values[index]), CultureInfo.InvariantCulture) : null;

            switch (name.ToLowerInvariant())
            {
                case "contains":
                    return Text(0) != null && Text(1) != null && Text(0).Contains(Text(1), StringComparison.OrdinalIgnoreCase);
                case "startswith":
                    return Text(0) != null && Text(1) != null && Text(0).StartsWith(Text(1), StringComparison.OrdinalIgnoreCase);
                case "endswith":
                    return Text(0) != null && Text(1) != null && Text(0).EndsWith(Text(1), StringComparison.OrdinalIgnoreCase);
                case "tolower":
                    return Text(0)?.ToLowerInvariant();
                case "toupper":
                    return Text(0)?.ToUpperInvariant();
                case "trim":
                    return Text(0)?.Trim();
                case "length":
                    return Text(0) == null ? null : (object)(decimal)Text(0).Length;
                case "indexof":
                    return Text(0) == null || Text(1) == null ? null : (object)(decimal)Text(0).IndexOf(Text(1), StringComparison.OrdinalIgnoreCase);
                case "concat":
                    return string.Concat(values.Select((_, index) => Text(index)));
                case "substring":
                    var text = Text(0);
                    if (text == null) return null;
                    var start = Math.Min(Convert.ToInt32(values[1], CultureInfo.InvariantCulture), text.Length);
                    return values.Length > 2
                        ? text.Substring(start, Math.Min(Convert.ToInt32(values[2], CultureInfo.InvariantCulture), text.Length - start))
                        : text.Substring(start);
                default:
                    throw new ODataException($"Function '{name}' is not supported in an in-memory filter");
            }
        }
    }

    /// <summary>
    /// Queryable helpers for predicates whose item type is known only at run time.
    /// </summary>
    internal static class ExpressionHelpers
    {
        private static readonly MethodInfo whereMethod = typeof(Queryable).GetMethods()
            .First(item => item.Name == nameof(Queryable.Where) && item.GetParameters()[1].ParameterType.GetGenericArguments()[0].GetGenericArguments().Length == 2);

        public static IQueryable Where(this IQueryable query, Expression where, Type type)
        {
            return (IQueryable)whereMethod.MakeGenericMethod(type).Invoke(null, new object[] { query, where });
        }
    }
}
