/*
 * Turns a PowerShell script block into the SQL filter token list by visiting each statement of its
 * end block with SqlFilterTokenAstVisitor and returning the tokens the visitor collected. Begin
 * and process blocks are not visited.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Language;

namespace Cyverex.PolicyManager.Common.Filters.Sql
{
    /// <summary>Sql过滤器解析助手</summary>
    public static class SqlFilterParseHelper
    {
        /// <summary>获取Sql过滤器的分词器</summary>
        public static IEnumerable<SqlFilterToken> TokenizeFilter(ScriptBlock sb)
        {
            if (sb == null)
            {
                throw new ArgumentNullException(nameof(sb));
            }

            var scriptBlockAst = sb.Ast as ScriptBlockAst;
            var body = scriptBlockAst?.EndBlock;
            if (body == null)
            {
                // Raised both when the AST is not a ScriptBlockAst and when it has no end block.
                // The parameter name becomes the exception message.
                throw new ArgumentException(nameof(sb));
            }

            var visitor = new SqlFilterTokenAstVisitor();
            foreach (var x in body.Statements)
            {
                x.Visit(visitor);
            }

            return visitor.Tokens;
        }
    }
}
