/*
 * Base filter token recording its kind, fixed at construction, and the line and position used in
 * conversion error messages. ToString shows only the kind.
 */
using System;
using System.Management.Automation;
using System.Management.Automation.Language;

namespace Cyverex.PolicyManager.Common.Filters.Sql
{
    /// <summary>Sql过滤器分词</summary>
    public class SqlFilterToken
    {
        /// <summary>创建Sql过滤器分词</summary>
        /// <param name="kind"></param>
        public SqlFilterToken(SqlFilterTokenKind kind)
        {
            this.Kind = kind;
        }
        /// <summary>分词的分类</summary>
        public SqlFilterTokenKind Kind { get; private set; }
        /// <summary>分词的行号</summary>
        public Int32 Line { get; set; }
        /// <summary>分词的位置</summary>
        public Int32 Position { get; set; }
        /// <summary>显示分词</summary>
        public override String ToString()
        {
            // Subclasses carrying values still display just their kind here.
            return Kind.ToString();
        }
    }
}
