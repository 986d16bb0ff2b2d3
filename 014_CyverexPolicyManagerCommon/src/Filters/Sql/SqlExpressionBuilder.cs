/*
 * Turns a flat sequence of filter tokens into the text of a SQL condition by recursive descent.
 * BuildSql wraps the tokens in a CollectionWalker and passes it to BuildExpression.
 * BuildExpression peeks at the next token and picks a parenthesised, NOT or simple comparison
 * branch, then chains AND/OR joins by recursing. Every step reads from the one shared walker and
 * appends text into one BuildContext through AddWithSpaces, whose LastToken field decides the
 * spacing. A misplaced token raises ConvertAstToSqlException with its line and position, and
 * running out of tokens mid-expression raises UnexpectedEndAstToSqlParseException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace Cyverex.PolicyManager.Common.Filters.Sql
{
    /// <summary>
    /// Holds no static state: all the state of one build lives in the walker and BuildContext that
    /// each BuildSql call creates, so separate calls share nothing.
    /// </summary>
    public static class SqlExpressionBuilder
    {
        /// <summary>建立Sql过滤器表达式</summary>
        public static string BuildSql(IEnumerable<SqlFilterToken> tokens)
        {
            // ToArray takes a snapshot, so the walker can peek ahead and search by index; a null
            // sequence fails here, through LINQ, before any parsing.
            var walker = new CollectionWalker<SqlFilterToken>(tokens.ToArray());
            // LastToken starts at the enum's default value, which tells AddWithSpaces not to put a
            // space before the first piece of text.
            var context = new BuildContext
            {
                Sb = new StringBuilder()
            };

            BuildExpression(context, walker);

            // BuildExpression returns after one complete expression, so leftovers are caught here,
            // such as a stray ")" or two comparisons with no AND/OR between them; -1 is reported
            // if Peak yields no token.
            if (!walker.IsEof)
            {
                var token = walker.Peak();
                throw new ConvertAstToSqlException(token?.Line ?? -1, token?.Position ?? -1);
            }

            var sql = context.Sb.ToString();
            return sql;
        }

        #region [私有方法]
        private static Boolean IsBinaryLogicalOp(SqlFilterTokenKind kind)
        {
            return (kind == SqlFilterTokenKind.And || kind == SqlFilterTokenKind.Or);
        }
        /// <summary>
        /// A comparison may start with a Literal or a PsExpr token, but BuildColumnName accepts
        /// only a Literal, so a leading PsExpr is rejected there with its position.
        /// </summary>
        private static Boolean IsSimpleExpr(SqlFilterToken token)
        {
            return (token != null)
                && (token.Kind == SqlFilterTokenKind.Literal ||
                token.Kind == SqlFilterTokenKind.PsExpr);
        }

        private static Boolean IsParenExpr(SqlFilterToken token)
        {
            return (token != null) && (token.Kind == SqlFilterTokenKind.LParen);
        }

        private static Boolean IsNotExpr(SqlFilterToken token)
        {
            return (token != null) && (token.Kind == SqlFilterTokenKind.Not);
        }

        /// <summary>
        /// Adds one space before the text unless nothing has been written yet or the last recorded
        /// kind is LParen. For example, "(" then "[a]" then "=" gives "([a] =".
        /// BuildParenExpression appends ")" directly without updating LastToken, so a following AND
        /// still gets its space: "([a] = 1) AND".
        /// </summary>
        private static void AddWithSpaces(BuildContext context, String token, SqlFilterTokenKind lastToken)
        {
            if(context.LastToken != default(SqlFilterTokenKind) 
                && context.LastToken != SqlFilterTokenKind.LParen)
            {
                context.Sb.Append(" ");
            }
            context.Sb.Append(token);
            context.LastToken = lastToken;
        }

        /// <summary>
        /// Grammar: expr is paren [op expr], simple [op expr], or NOT expr. The NOT branch does not
        /// look for a join itself, because its inner BuildExpression already consumes any trailing
        /// AND/OR.
        /// </summary>
        private static void BuildExpression(BuildContext context, CollectionWalker<SqlFilterToken> walker)
        {
            var token = walker.Peak();
            if (IsParenExpr(token))
            {
                BuildParenExpression(context, walker);
                token = walker.Peak();
                if (token != null && IsBinaryLogicalOp(token.Kind))
                {
                    BuildJoinedExpression(context, walker);
                }
            }
            else if (IsSimpleExpr(token))
            {
                BuildSimpleExpression(context, walker);
                token = walker.Peak();
                if (token != null && IsBinaryLogicalOp(token.Kind))
                {
                    BuildJoinedExpression(context, walker);
                }
            }
            else if (IsNotExpr(token))
            {
                BuildNotExpression(context, walker);
            }
            else if (token == null)
            {
                throw new UnexpectedEndAstToSqlParseException();
            }
            else
            {
                throw new ConvertAstToSqlException(token.Line, token.Position);
            }
        }

        /// <summary>
        /// Reads "(", finds its matching ")" ahead of time, builds the inner expression, and then
        /// requires the walker to stop exactly on that ")".
        /// </summary>
        private static void BuildParenExpression(BuildContext context, CollectionWalker<SqlFilterToken> walker)
        {

            var lparenToken = walker.Read();

            if (lparenToken == null)
            {
                throw new UnexpectedEndAstToSqlParseException();
            }

            if (lparenToken.Kind != SqlFilterTokenKind.LParen)
            {
                throw new ConvertAstToSqlException(lparenToken.Line, lparenToken.Position);
            }

            // The search starts just after the consumed "(" with a depth of 1. For the tokens "( (
            // a ) )" it passes the inner pair at depths 2 and 1 and stops on the last ")", where
            // the depth reaches 0.
            var pos = FindPair(walker, walker.CurrentPosition,
                SqlFilterTokenKind.LParen, SqlFilterTokenKind.RParen);

            if (-1 == pos)
            {
                throw new ConvertAstToSqlException(lparenToken.Line, lparenToken.Position);
            }

            AddWithSpaces(context, "(", SqlFilterTokenKind.LParen);

            BuildExpression(context, walker);

            // If the inner expression ended early, for example "(a = 1 b = 2)" with no join, the
            // walker is not on the matching ")" and the error is reported at the "(".
            if (walker.CurrentPosition != pos)
            {
                throw new ConvertAstToSqlException(lparenToken.Line, lparenToken.Position);
            }

            var rparenToken = walker.Read();
            if (rparenToken?.Kind != SqlFilterTokenKind.RParen)
            {
                throw new ConvertAstToSqlException(rparenToken?.Line ?? 0, rparenToken?.Position ?? 0);
            }

            context.Sb.Append(")");
        }

        /// <summary>
        /// Joins are right-recursive and no parentheses are added, so "a AND b OR c" is written as
        /// flat text and SQL's own AND-before-OR precedence decides the grouping.
        /// </summary>
        private static void BuildJoinedExpression(BuildContext context, CollectionWalker<SqlFilterToken> walker)
        {
            var joinedToken = walker.Read();
            if (joinedToken == null)
            {
                throw new UnexpectedEndAstToSqlParseException();
            }

            if (joinedToken.Kind == SqlFilterTokenKind.And)
            {
                AddWithSpaces(context, "AND", SqlFilterTokenKind.And);
            }
            else if (joinedToken.Kind == SqlFilterTokenKind.Or)
            {
                AddWithSpaces(context, "OR", SqlFilterTokenKind.Or);
            }
            else
            {
                throw new ConvertAstToSqlException(joinedToken.Line, joinedToken.Position);
            }

            BuildExpression(context, walker);
        }

        /// <summary>
        /// NOT applies to the whole expression that follows as written, for example "NOT [a] = 1
        /// AND [b] = 2". SQL precedence then binds NOT to the nearest comparison.
        /// </summary>
        private static void BuildNotExpression(BuildContext context, CollectionWalker<SqlFilterToken> walker)
        {
            var notToken = walker.Read();
            if (notToken == null)
            {
                throw new UnexpectedEndAstToSqlParseException();
            }

            if (notToken.Kind == SqlFilterTokenKind.Not)
            {
                AddWithSpaces(context, "NOT", SqlFilterTokenKind.Not);
            }
            else
            {
                throw new ConvertAstToSqlException(notToken.Line, notToken.Position);
            }

            BuildExpression(context, walker);
        }

        /// <summary>
        /// A comparison is always three tokens in order: column Literal, operator, then a Literal
        /// or PsExpr value.
        /// </summary>
        private static void BuildSimpleExpression(BuildContext context, CollectionWalker<SqlFilterToken> walker)
        {
            BuildColumnName(context, walker);

            // The value is looked at before the operator is read, because the operator's text
            // depends on whether the value is null.
            var token = PeakNextValue(walker);
            if (token == null)
            {
                throw new UnexpectedEndAstToSqlParseException();
            }
            var isNull = IsNullValue(token);

            BuildBinaryOp(context, walker, isNull);

            BuildValue(context, walker);
        }

        private static void BuildColumnName(BuildContext context, CollectionWalker<SqlFilterToken> walker)
        {
            var token = walker.Read();
            if (token == null)
            {
                throw new UnexpectedEndAstToSqlParseException();
            }
            if (token.Kind == SqlFilterTokenKind.Literal)
            {
                // Brackets the name and doubles any "]" inside it, so a]b becomes [a]]b]. A null
                // Value produces "[]".
                AddWithSpaces(context, $"[{((StringSqlFilterToken)token).Value?.Replace("]", "]]")}]", SqlFilterTokenKind.Literal);
            }
            else
            {
                throw new ConvertAstToSqlException(token.Line, token.Position);
            }
        }

        private static void BuildBinaryOp(BuildContext context, CollectionWalker<SqlFilterToken> walker, Boolean isNull)
        {
            var token = walker.Read();
            if (token == null)
            {
                throw new UnexpectedEndAstToSqlParseException();
            }

            // A null value may only be compared with Eq, Ne, Is or IsNot. Ordering operators and
            // LIKE have no meaning against NULL, so they are rejected at the operator's position.
            if (isNull && token.Kind != SqlFilterTokenKind.Eq
                && token.Kind != SqlFilterTokenKind.Ne
                && token.Kind != SqlFilterTokenKind.Is
                && token.Kind != SqlFilterTokenKind.IsNot)
            {
                throw new ConvertAstToSqlException(token.Line, token.Position);
            }

            switch (token.Kind)
            {
                // With a null value "=" becomes IS and "<>" becomes IS NOT, so "[a] = null" comes
                // out as "[a] IS NULL". The recorded kind stays Eq or Ne, which only affects
                // spacing.
                case SqlFilterTokenKind.Eq:
                    if (isNull)
                    {
                        AddWithSpaces(context, "IS", SqlFilterTokenKind.Eq);
                    }
                    else
                    {
                        AddWithSpaces(context, "=", SqlFilterTokenKind.Eq);
                    }
                    break;
                case SqlFilterTokenKind.Ne:
                    if (isNull)
                    {
                        AddWithSpaces(context, "IS NOT", SqlFilterTokenKind.Ne);
                    }
                    else
                    {
                        AddWithSpaces(context, "<>", SqlFilterTokenKind.Ne);
                    }
                    break;
                case SqlFilterTokenKind.Gt:
                    AddWithSpaces(context, ">", SqlFilterTokenKind.Gt);
                    break;
                case SqlFilterTokenKind.Ge:
                    AddWithSpaces(context, ">=", SqlFilterTokenKind.Ge);
                    break;
                case SqlFilterTokenKind.Lt:
                    AddWithSpaces(context, "<", SqlFilterTokenKind.Lt);
                    break;
                case SqlFilterTokenKind.Le:
                    AddWithSpaces(context, "<=", SqlFilterTokenKind.Le);
                    break;
                case SqlFilterTokenKind.Is:
                    AddWithSpaces(context, "IS", SqlFilterTokenKind.Is);
                    break;
                case SqlFilterTokenKind.IsNot:
                    AddWithSpaces(context, "IS NOT", SqlFilterTokenKind.IsNot);
                    break;
                case SqlFilterTokenKind.Like:
                    AddWithSpaces(context, "LIKE", SqlFilterTokenKind.Like);
                    break;
                case SqlFilterTokenKind.NotLike:
                    AddWithSpaces(context, "NOT LIKE", SqlFilterTokenKind.NotLike);
                    break;
                default:
                    throw new ConvertAstToSqlException(token.Line, token.Position);
            }
        }

        /// <summary>
        /// Consumes the value token that PeakNextValue looked at, once the column name and operator
        /// have been read.
        /// </summary>
        private static void BuildValue(BuildContext context, CollectionWalker<SqlFilterToken> walker)
        {
            var token = walker.Read();
            if (token == null)
            {
                throw new UnexpectedEndAstToSqlParseException();
            }

            if (token.Kind == SqlFilterTokenKind.Literal)
            {
                var stringToken = (StringSqlFilterToken)token;
                var value = stringToken.Value;
                if (value == null)
                {
                    // A Literal token with a null Value stands for SQL NULL; BuildBinaryOp has
                    // already turned the operator into IS or IS NOT for it.
                    AddWithSpaces(context, "NULL", SqlFilterTokenKind.Literal);
                }
                else
                {
                    // The tokenizer already wrote the literal as SQL text (quoted string, number, date).
                    AddWithSpaces(context, value, SqlFilterTokenKind.Literal);
                }
            }
            else if (token.Kind == SqlFilterTokenKind.PsExpr)
            {
                // A PsExpr token carries a runtime object, which is formatted by its type in
                // BuildNotNullValue.
                var psExprToken = (PsExprToken)token;
                var value = psExprToken.EvaluatedValue;
                if (value == null)
                {
                    AddWithSpaces(context, "NULL", SqlFilterTokenKind.Literal);
                }
                else
                {
                    BuildNotNullValue(context, value);
                }
            }
            else
            {
                throw new ConvertAstToSqlException(token.Line, token.Position);
            }
        }

        /// <summary>
        /// The type checks compare exact types, so their order matters only for IsPrimitive. Char
        /// and Boolean are primitive types, so they must be handled before the IsPrimitive branch
        /// or they would take the integer path.
        /// </summary>
        private static Boolean BuildNotNullValue(BuildContext context, Object value)
        {
            var type = value.GetType();
            if (type == typeof(DateTime))
            {
                var v = (DateTime)value;
                // An ISO 8601 format with milliseconds and no offset, which a datetime column accepts.
                AddWithSpaces(context, $"'{v.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture)}'", SqlFilterTokenKind.Literal);
            }
            else if (type == typeof(Guid))
            {
                var v = (Guid)value;
                // Guid's default ToString gives the hyphenated 36-character form, which is quoted
                // here as a plain string literal.
                AddWithSpaces(context, $"'{v}'", SqlFilterTokenKind.Literal);
            }
            else if (type == typeof(byte[]))
            {
                var v = (byte[])value;
                // BitConverter writes bytes as "0A-FF", and removing the hyphens gives the binary
                // literal 0x0AFF. An empty array gives just "0x".
                AddWithSpaces(context, "0x" + BitConverter.ToString(v).Replace("-", ""), SqlFilterTokenKind.Literal);
            }
            else if (type == typeof(double) || type == typeof(float) || type == typeof(decimal))
            {
                // Uses the invariant culture, so the decimal separator is always ".".
                AddWithSpaces(context, Convert.ToString(value, CultureInfo.InvariantCulture), SqlFilterTokenKind.Literal);
            }
            else if (type == typeof(string))
            {
                var v = value.ToString();
                AddWithSpaces(context, "N'" + EscapeSqlLiteral(v) + "'", SqlFilterTokenKind.Literal);
            }
            else if (type == typeof(Char))
            {
                var v = value.ToString();
                AddWithSpaces(context, "N'" + EscapeSqlLiteral(v) + "'", SqlFilterTokenKind.Literal);
            }
            else if (type == typeof(Boolean))
            {
                // A Boolean becomes 1 or 0, which suits a bit column.
                AddWithSpaces(context, $"{((Boolean)value ? 1 : 0)}", SqlFilterTokenKind.Literal);
            }
            else if (type.IsPrimitive)
            {
                // Integer types are written through the invariant culture without quoting.
                AddWithSpaces(context, Convert.ToString(value, CultureInfo.InvariantCulture), SqlFilterTokenKind.Literal);
            }
            else
            {
                // Any other type, such as an enum, is written as a quoted Unicode literal of its text.
                AddWithSpaces(context, "N'" + EscapeSqlLiteral(Convert.ToString(value, CultureInfo.InvariantCulture)) + "'", SqlFilterTokenKind.Literal);
            }
            return true;
        }

        /// <summary>
        /// Doubles each single quote so a value such as O'Neil becomes O''Neil inside N'...'. A
        /// null value passes through as null.
        /// </summary>
        private static String EscapeSqlLiteral(String value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Only string tokens and PsExpr tokens can carry a null value; a token of any other type
        /// counts as not null.
        /// </summary>
        private static Boolean IsNullValue(SqlFilterToken token)
        {
            if (token is StringSqlFilterToken)
            {
                return ((StringSqlFilterToken)token).Value == null;
            }
            else if (token is PsExprToken)
            {
                return ((PsExprToken)token).EvaluatedValue == null;
            }

            return false;
        }

        /// <summary>
        /// Returns the first Literal or PsExpr token at or after the walker's position without
        /// moving the walker, or null if there is none. After the column name has been read this is
        /// the value that follows the operator.
        /// </summary>
        private static SqlFilterToken PeakNextValue(CollectionWalker<SqlFilterToken> walker)
        {
            var pos = FindAnyOfToken(walker, walker.CurrentPosition, new[]
            {
                SqlFilterTokenKind.Literal,
                SqlFilterTokenKind.PsExpr
            });
            if (pos < 0)
            {
                return null;
            }
            return walker.PeakAt(pos);
        }

        private static int FindAnyOfToken(CollectionWalker<SqlFilterToken> walker, int start, IEnumerable<SqlFilterTokenKind> anyOf)
        {
            return walker.Find(start, (t) =>
            {
                if (anyOf.Contains(t.Kind))
                {
                    return true;
                }
                return false;
            });
        }

        /// <summary>
        /// The depth counter is captured by the predicate and changes with each token it sees. That
        /// is why each call needs a fresh predicate started at 1, for the "(" that has already been
        /// consumed.
        /// </summary>
        private static Int32 FindPair(CollectionWalker<SqlFilterToken> walker, Int32 start,
            SqlFilterTokenKind first, SqlFilterTokenKind second)
        {
            var cnt = 1;
            return walker.Find(start, (t) => {

                if (t.Kind == first)
                {
                    cnt++;
                }
                else if (t.Kind == second)
                {
                    cnt--;
                    if (cnt == 0)
                    {
                        return true;
                    }
                }

                return false;
            });
        }
        #endregion

        #region [私有子类]
        /// <summary>
        /// Shared by every step of one build: Sb collects the output, and LastToken records the
        /// kind of the last piece added through AddWithSpaces, which drives the spacing.
        /// </summary>
        private class BuildContext
        {
            public StringBuilder Sb;
            public SqlFilterTokenKind LastToken;
        }
        #endregion
    }
}
