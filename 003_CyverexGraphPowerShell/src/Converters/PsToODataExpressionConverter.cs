using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using Cyverex.Graph.Client.OData.Schema;
using Cyverex.Graph.Common;
using Cyverex.Graph.Common.Diagnostics;
using Cyverex.Graph.PowerShell.Expressions;


namespace Cyverex.Graph.PowerShell.Converters
{
    /// <summary>
    /// Builds an OData $filter string from a parsed PowerShell filter expression, using the schema
    /// only to detect collection properties and to pick the property name's casing.
    /// </summary>
    internal static class PsToODataExpressionConverter
    {
        /// <summary>
        /// Convert.
        /// </summary>
        /// <param name="expression">The expression.</param>
        /// <param name="schema">The schema.</param>
        /// <returns>OData filter.</returns>
        internal static string Convert(PsExpression expression, ODataSchema schema)
        {
            ExceptionHelper.CheckArgumentNotNull(expression, "expression");
            ExceptionHelper.CheckArgumentNotNull(schema, "schema");
            StringBuilder sb = new StringBuilder();
            ConvertExpression(expression, schema, sb);
            return sb.ToString();
        }

        private static void ConvertExpression(PsExpression expression, ODataSchema schema, StringBuilder sb)
        {
            if (expression is PsGroupExpression)
            {
                // Parentheses are always emitted around a group, so operator precedence from the
                // PowerShell side is kept in the filter.
                sb.Append("(");
                // Hack to support something like this: (gender -eq 'male' -and gender -eq 'female')
                // we will convert this to: (gender/any(x:x eq 'male' and x eq 'female')
                if (((PsGroupExpression)expression).Expression is PsJoinExpression
                    && IsJoinMvExpression(((PsGroupExpression)expression).Expression as PsJoinExpression, schema))
                {
                    ConvertJoinMvExpression(((PsGroupExpression)expression).Expression as PsJoinExpression, sb);
                }
                else
                {
                    ConvertExpression(((PsGroupExpression)expression).Expression, schema, sb);
                }

                sb.Append(")");
            }
            else if (expression is PsNotExpression)
            {
                // Leading and trailing spaces keep "not" apart from whatever was already appended,
                // for example "a eq 1 and not (b eq 2)".
                sb.Append(" not ");
                ConvertExpression(((PsNotExpression)expression).Expression, schema, sb);
            }
            else if (expression is PsJoinExpression)
            {
                PsJoinExpression joinExpression = (PsJoinExpression)expression;

                for (int i = 0; i < joinExpression.Expressions.Count; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(joinExpression.Operator == JoinOperator.And ? " and " : " or ");
                    }

                    ConvertExpression(joinExpression.Expressions[i], schema, sb);
                }
            }
            else if (expression is PsSimpleExpression)
            {
                PsSimpleExpression simpleExpression = (PsSimpleExpression)expression;

                var pathComponents = ParseProperty(simpleExpression.PropertyName);
                var property = schema.FindPropertyByName(pathComponents.Name);
                if (property == null)
                {
                    Log.TraceWarning("Property not found in the schema. {0}", simpleExpression.PropertyName);
                }

                // An unknown property is only logged, not rejected, and its path is written
                // exactly as typed.
                string safePathName = property == null ? pathComponents.FullName() : property.Name;
                // Collection properties are wrapped in any(), except when the path ends in $count,
                // which must stay a plain comparison such as "members/$count gt 2".
                if (property != null && property.TargetType.IsCollection && !IsInnerCount(pathComponents))
                {
                    string pathExpression = pathComponents.InnerPropertyAsString();
                    // For a path like "addresses/city" this gives "addresses/any(x:x/city eq
                    // 'x')"; with no inner path it gives "addresses/any(x:x eq 'x')".
                    sb.AppendFormat(
                        "{0}/any(x:{1})",
                        safePathName,
                        IsSubstring(simpleExpression.Operator)
                        ? GetSubstringExpression("x", pathExpression, simpleExpression.Value, simpleExpression.Operator == BinaryOperator.NotLike, simpleExpression.DoNotQuote)
                        : GetBinaryExpression("x", pathExpression, simpleExpression.Operator, simpleExpression.Value, simpleExpression.DoNotQuote));
                }
                else
                {
                    if (IsSubstring(simpleExpression.Operator))
                    {
                        sb.Append(GetSubstringExpression(
                            pathComponents.FullName(),
                            null,
                            simpleExpression.Value,
                            simpleExpression.Operator == BinaryOperator.NotLike,
                            simpleExpression.DoNotQuote));
                    }
                    else
                    {
                        sb.Append(GetBinaryExpression(
                            pathComponents.FullName(),
                            null,
                            simpleExpression.Operator,
                            simpleExpression.Value,
                            simpleExpression.DoNotQuote));
                    }
                }
            }
        }

        /// <summary>
        /// Like and NotLike are not mapped here; they go through GetSubstringExpression, so
        /// reaching them here throws.
        /// </summary>
        private static string MapODataOperator(BinaryOperator op)
        {
            switch (op)
            {
                case BinaryOperator.Equals:
                    return "eq";
                case BinaryOperator.NotEquals:
                    return "ne";
                case BinaryOperator.LessThan:
                    return "lt";
                case BinaryOperator.LessOrEquals:
                    return "le";
                case BinaryOperator.GreaterThan:
                    return "gt";
                case BinaryOperator.GreaterOrEquals:
                    return "ge";
                case BinaryOperator.Has:
                    return "has";
                default:
                    throw new NotSupportedException();
            }
        }

        private static bool IsSubstring(BinaryOperator op)
        {
            return op == BinaryOperator.Like || op == BinaryOperator.NotLike;
        }

        private static string GetBinaryExpression(string varName, string innerPropertyName, BinaryOperator op, object objectValue, bool donotQuote)
        {
            return varName + innerPropertyName + " " + MapODataOperator(op) + " " + GetValueString(objectValue, donotQuote);
        }

        private static string GetSubstringExpression(string varName, string innerPropertyName, object objectValue, bool not, bool donotQuote)
        {
            // A null pattern returns the literal "null", not a comparison, which produces invalid
            // filter syntax around it.
            if (objectValue == null)
            {
                return "null";
            }

            if (!(objectValue is string))
            {
                throw new NotSupportedException();
            }

            string s = (string)objectValue;
            var startsWithStar = s.StartsWith("*");
            s = startsWithStar ? s.Substring(1) : s;

            var endsWithStar = s.EndsWith("*");
            s = endsWithStar ? s.Remove(s.Length - 1) : s;

            // Only one leading and one trailing '*' are supported; an empty remainder or an inner
            // '*' such as "a*b" throws.
            if ((s.Length == 0) || (s.IndexOf('*') >= 0))
            {
                throw new NotSupportedException();
            }

            // If '*' is at both ends of the string or at neither, compare for equality
            if (startsWithStar == endsWithStar)
            {
                return varName + innerPropertyName + " " + MapODataOperator(not ? BinaryOperator.NotEquals : BinaryOperator.Equals) + " " + GetValueString(s, donotQuote);
            }

            // If '*' is at the end of the string, use 'startswith'
            if (endsWithStar)
            {
                return (not ? "(not " : "(") + "startswith(" + varName + innerPropertyName + "," + GetValueString(s, donotQuote) + "))";
            }

            // If '*' is at the beginning of the string, use 'endswith'
            return (not ? "(not " : "(") + "endswith(" + varName + innerPropertyName + "," + GetValueString(s, donotQuote) + "))";
        }

        private static string GetValueString(object value, bool donotQuote)
        {
            if (value == null)
            {
                return "null";
            }

            if (value is string)
            {
                // Single quotes are doubled as OData string literals require, also when donotQuote
                // is set, so "O'Neil" becomes 'O''Neil'.
                string v = value.ToString().Replace("'", "''");
                if (donotQuote)
                {
                    return v;
                }
                else
                {
                    return "'" + v + "'";
                }
            }
            else if (value is DateTime)
            {
                DateTime v = (DateTime)value;
                // Local times are converted to UTC and written in round-trip format, for example
                // 2020-01-02T03:04:05.0000000Z, unquoted.
                v = v.ToUniversalTime();
                return v.ToString("o");
            }
            else if (value is DateTimeOffset)
            {
                DateTimeOffset v = (DateTimeOffset)value;
                v = v.ToUniversalTime();
                return v.ToString("o");
            }
            else if (value is bool)
            {
                // bool.ToString gives "True", while OData expects the lowercase literal true.
                return value.ToString().ToLower();
            }
            else
            {
                // Other values use the invariant culture's formatting, so a decimal always comes
                // out with a dot separator.
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}", value);
            }
        }

        private static ComplexProperty ParseProperty(string propertyName)
        {
            if (propertyName == null)
            {
                return null;
            }

            // Empty segments are dropped, so "a//b" and "a/b/" both parse as a then b; an input of
            // only slashes leaves no levels and indexing levels[0] throws.
            string[] levels = propertyName.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            var result = new ComplexProperty()
            {
                Name = levels[0]
            };

            if (levels.Length > 1)
            {
                //construct the path
                ComplexProperty cur = result;
                for (int i = 1; i < levels.Length; i++)
                {
                    var property = new ComplexProperty() { Name = levels[i] };
                    cur.InnerProperty = property;
                    cur = property;
                }
            }

            return result;
        }

        /// <summary>
        /// Check if the expression is a join multi-value expression, and whether each multi-value property name is identical.
        /// </summary>
        /// <param name="joinExpression">The join expression.</param>
        /// <param name="schema">The schema.</param>
        /// <returns>Whether the expression is a join multi-value expression with identical multi-value property name.</returns>
        private static bool IsJoinMvExpression(PsJoinExpression joinExpression, ODataSchema schema)
        {
            // Every operand must be a simple comparison, at least two must be present, and they
            // must all name the same collection property, for example (proxyAddresses -like 'a*'
            // -and proxyAddresses -like '*b').
            if (joinExpression.Expressions.Count <= 0
                || !joinExpression.Expressions.All(o => o is PsSimpleExpression))
            {
                return false;
            }

            List<ComplexProperty> expressionProperties = new List<ComplexProperty>();
            foreach (PsSimpleExpression propertyExpression in joinExpression.Expressions.OfType<PsSimpleExpression>())
            {
                ComplexProperty pathComponents = ParseProperty(propertyExpression.PropertyName);
                expressionProperties.Add(pathComponents);
            }

            if (expressionProperties.Count <= 1)
            {
                return false;
            }

            ComplexProperty firstProperty = expressionProperties[0];
            var genericProperty = schema.FindPropertyByName(firstProperty.Name);
            // Only the first property is looked up in the schema; the rest qualify by having the
            // same name.
            if (genericProperty == null || !(genericProperty.TargetType?.IsCollection ?? false))
            {
                return false;
            }

            // Names are compared case-sensitively, so "Gender" and "gender" in one group are not
            // merged.
            return expressionProperties.All(o => o.Name == firstProperty.Name);
        }

        /// <summary>
        /// Convert multi-value join expression to OData expression.
        /// When in PowerShell an expression is in format like this: (gender -eq 'male' -and gender -eq 'female'),
        /// its representation in CGraph will be:
        ///     PsGroupExpression(PsJoinExpression(PsSimpleExpression('gender' eq 'male', PsSimpleExpression('gender' eq 'female'))).
        /// We need to convert this to OData expression: (gender/any(x:(x eq 'male') and (x eq 'female'))).
        /// </summary>
        /// <param name="joinExpression">The join expression.</param>
        /// <param name="sb">The output string buffer.</param>
        private static void ConvertJoinMvExpression(PsJoinExpression joinExpression, StringBuilder sb)
        {
            string multiValuePropertyName = null;
            List<string> queryStringElements = new List<string>();
            foreach (PsSimpleExpression propertyExpression in joinExpression.Expressions.OfType<PsSimpleExpression>())
            {
                ComplexProperty pathComponents = ParseProperty(propertyExpression.PropertyName);
                // The last operand's name is used, which IsJoinMvExpression has already shown
                // equals all the others.
                multiValuePropertyName = pathComponents.Name;

                string pathExpression = pathComponents.InnerPropertyAsString();
                queryStringElements.Add(IsSubstring(propertyExpression.Operator)
                    ? GetSubstringExpression("x", pathExpression, propertyExpression.Value, propertyExpression.Operator == BinaryOperator.NotLike, propertyExpression.DoNotQuote)
                    : GetBinaryExpression("x", pathExpression, propertyExpression.Operator, propertyExpression.Value, propertyExpression.DoNotQuote));
            }

            string combineOperator = joinExpression.Operator == JoinOperator.And ? " and " : " or ";
            sb.AppendFormat(
                        "{0}/any(x:{1})",
                        multiValuePropertyName,
                        string.Join(combineOperator, queryStringElements));
        }

        private class ComplexProperty
        {
            public string Name
            {
                get;
                set;
            }

            public ComplexProperty InnerProperty;

            /// <summary>
            /// Returns the path after the top level with each segment prefixed by '/', for example
            /// "/city/code" for a/city/code, or null when there is no inner segment.
            /// </summary>
            public string InnerPropertyAsString()
            {
                if (InnerProperty == null)
                {
                    return null;
                }

                StringBuilder sb = new StringBuilder();
                sb.AppendFormat("/{0}", InnerProperty.Name);

                var result = InnerProperty.InnerPropertyAsString();
                if (result != null)
                {
                    sb.Append(result);
                }

                return sb.ToString();
            }

            public string FullName()
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(Name);

                var result = InnerPropertyAsString();
                if (result != null)
                {
                    sb.Append(result);
                }

                return sb.ToString();
            }
        }

        private static bool IsInnerCount(ComplexProperty property)
        {
            if (property == null)
            {
                return false;
            }

            var innerPath = property.InnerPropertyAsString();
            // The backtick form covers "$count" entered with the PowerShell escape character when
            // it reaches here unescaped.
            return StringComparer.OrdinalIgnoreCase.Equals(@"/$count", innerPath)
                || StringComparer.OrdinalIgnoreCase.Equals(@"/`$count", innerPath);
        }
    }
}
