using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Cyverex.PolicyManager.Common.Filters.Sql;

namespace Cyverex.PolicyManager.Common.Filters.Oracle
{
    /// <summary>
    /// Turns the filter tokens of SqlFilterParseHelper into an Oracle WHERE clause, by the grammar SqlExpressionBuilder
    /// reads for SQL Server: column op value, NOT, parentheses, AND/OR chains; a null value makes "=" "IS" and "&lt;&gt;"
    /// "IS NOT". In Oracle's form: columns in double quotes, timestamps as TIMESTAMP literals, bytes as HEXTORAW.
    /// </summary>
    public static class OracleExpressionBuilder
    {
        public static string BuildSql(IEnumerable<SqlFilterToken> tokens)
        {
            if (tokens == null)
            {
                throw new ArgumentNullException(nameof(tokens));
            }
            var list = tokens.ToArray();
            var parts = new List<string>();
            int pos = BuildExpression(list, 0, list.Length, parts);
            if (pos < list.Length)
            {
                throw new ConvertAstToSqlException(list[pos]?.Line ?? -1, list[pos]?.Position ?? -1);
            }
            return string.Join(" ", parts).Replace("( ", "(").Replace(" )", ")");
        }

        /// <summary>Writes one expression from tokens[pos] up to end; returns where it stopped.</summary>
        private static int BuildExpression(SqlFilterToken[] tokens, int pos, int end, List<string> parts)
        {
            var token = pos < end ? tokens[pos] : null;
            if (token == null)
            {
                throw new UnexpectedEndAstToSqlParseException();
            }
            switch (token.Kind)
            {
                case SqlFilterTokenKind.Not:
                    parts.Add("NOT");
                    return BuildExpression(tokens, pos + 1, end, parts);
                case SqlFilterTokenKind.LParen:
                    int close = FindClose(tokens, pos, end);
                    parts.Add("(");
                    if (BuildExpression(tokens, pos + 1, close, parts) != close)
                    {
                        throw new ConvertAstToSqlException(token.Line, token.Position);
                    }
                    parts.Add(")");
                    pos = close + 1;
                    break;
                case SqlFilterTokenKind.Literal:
                case SqlFilterTokenKind.PsExpr:
                    pos = BuildComparison(tokens, pos, end, parts);
                    break;
                default:
                    throw new ConvertAstToSqlException(token.Line, token.Position);
            }
            if (pos < end && (tokens[pos].Kind == SqlFilterTokenKind.And || tokens[pos].Kind == SqlFilterTokenKind.Or))
            {
                parts.Add(tokens[pos].Kind == SqlFilterTokenKind.And ? "AND" : "OR");
                return BuildExpression(tokens, pos + 1, end, parts);
            }
            return pos;
        }

        private static int FindClose(SqlFilterToken[] tokens, int open, int end)
        {
            int depth = 0;
            for (int i = open; i < end; i++)
            {
                if (tokens[i].Kind == SqlFilterTokenKind.LParen) depth++;
                else if (tokens[i].Kind == SqlFilterTokenKind.RParen && --depth == 0) return i;
            }
            throw new ConvertAstToSqlException(tokens[open].Line, tokens[open].Position);
        }

        private static int BuildComparison(SqlFilterToken[] tokens, int pos, int end, List<string> parts)
        {
            if (pos + 2 >= end)
            {
                throw new UnexpectedEndAstToSqlParseException();
            }
            var column = tokens[pos] as StringSqlFilterToken;
            if (column == null || column.Kind != SqlFilterTokenKind.Literal)
            {
                throw new ConvertAstToSqlException(tokens[pos].Line, tokens[pos].Position);
            }
            parts.Add("\"" + column.Value?.Replace("\"", "\"\"") + "\"");

            var op = tokens[pos + 1];
            var value = tokens[pos + 2];
            object raw = value is PsExprToken ps ? ps.EvaluatedValue : (value as StringSqlFilterToken)?.Value;
            if (value.Kind != SqlFilterTokenKind.Literal && value.Kind != SqlFilterTokenKind.PsExpr)
            {
                throw new ConvertAstToSqlException(value.Line, value.Position);
            }
            bool isNull = raw == null;
            string sqlOp;
            switch (op.Kind)
            {
                case SqlFilterTokenKind.Eq: sqlOp = isNull ? "IS" : "="; break;
                case SqlFilterTokenKind.Ne: sqlOp = isNull ? "IS NOT" : "<>"; break;
                case SqlFilterTokenKind.Is: sqlOp = "IS"; break;
                case SqlFilterTokenKind.IsNot: sqlOp = "IS NOT"; break;
                case SqlFilterTokenKind.Gt: sqlOp = isNull ? null : ">"; break;
                case SqlFilterTokenKind.Ge: sqlOp = isNull ? null : ">="; break;
                case SqlFilterTokenKind.Lt: sqlOp = isNull ? null : "<"; break;
                case SqlFilterTokenKind.Le: sqlOp = isNull ? null : "<="; break;
                case SqlFilterTokenKind.Like: sqlOp = isNull ? null : "LIKE"; break;
                case SqlFilterTokenKind.NotLike: sqlOp = isNull ? null : "NOT LIKE"; break;
                default: sqlOp = null; break;
            }
            if (sqlOp == null)
            {
                throw new ConvertAstToSqlException(op.Line, op.Position);
            }
            parts.Add(sqlOp);
            // a literal token is SQL text already (the tokenizer wrote it); an evaluated PowerShell value is written here
            parts.Add(isNull ? "NULL" : value is PsExprToken ? FormatValue(raw) : (string)raw);
            return pos + 3;
        }

        private static string FormatValue(object value)
        {
            switch (value)
            {
                case DateTime d:
                    return "TIMESTAMP '" + d.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture) + "'";
                case byte[] bytes:
                    return "HEXTORAW('" + BitConverter.ToString(bytes).Replace("-", "") + "')";
                case bool b:
                    return b ? "1" : "0";
                case string _:
                case char _:
                    return "N'" + value.ToString().Replace("'", "''") + "'";
                case Guid g:
                    return "'" + g + "'";
                case IFormattable f when value.GetType().IsPrimitive || value is decimal:
                    return f.ToString(null, CultureInfo.InvariantCulture);
                default:
                    return "N'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
            }
        }
    }
}
