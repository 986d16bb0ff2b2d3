/*
 * Fluent builder that gathers the parts of a SELECT statement in lists and fields and renders them
 * into one SQL Server statement in Build. Each Add or Set method changes this instance and returns
 * it, so calls can be chained. Strings are inserted verbatim. Build emits optional WITH common
 * table expressions, then SELECT [DISTINCT] with de-duplicated columns, FROM with comma-joined
 * sources, WHERE with ANDed parenthesized filters, GROUP BY, ORDER BY, and OFFSET/FETCH paging
 * when skip or top is nonzero.
 */
using Cyverex.ServiceManager.Common.Contracts;
using Cyverex.ServiceManager.Storage.Contracts.Models;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Cyverex.ServiceManager.Storage.SQL
{
    public class SelectCommand
    {
        private List<string> columns = new List<string>();        
        private List<string> groupBy = new List<string>();
        private List<string> filters = new List<string>();
        private List<string> sources = new List<string>();
        private List<CommonExpression> expressions = new List<CommonExpression>();
        /// <summary>
        /// Zero means "not set" for both top and skip; IsPaged turns paging on only when either is
        /// nonzero.
        /// </summary>
        private int top = 0;
        private int skip = 0;
        private bool distinct = false;
        private string order;

        public IEnumerable<string> Columns => columns;

        public SelectCommand AddColumns(IEnumerable<string> columns)
        {
            this.columns.AddRange(columns);
            return this;
        }

        public SelectCommand AddColumns(IEnumerable<SelectedColumn> columns)
        {
            this.columns.AddRange(columns.Select(a => a.SelectClauseItem));
            return this;
        }

        public SelectCommand ResetColumns()
        {
            this.columns.Clear();
            return this;
        }

        public SelectCommand ResetPaging()
        {
            // Clears the order too, because Build otherwise emits a caller-set ORDER BY even
            // without paging.
            this.SetSkipCount(0);
            this.SetTopCount(0);
            this.SetOrder(null);
            return this;
        }

        public SelectCommand AddColumn(string column)
        {
            this.columns.Add(column);
            return this;
        }

        public SelectCommand AddCount(string alias = null)
        {
            columns.Add(string.IsNullOrEmpty(alias) ? "COUNT (*)" : "COUNT (*) as " + alias);
            return this;
        }

        public SelectCommand AddGroupBy(IEnumerable<string> columns)
        {
            this.groupBy.AddRange(columns);
            return this;
        }

        public SelectCommand SetTopCount(int top)
        {
            this.top = top;
            return this;
        }

        public SelectCommand SetSkipCount(int skip)
        {
            this.skip = skip;
            return this;
        }

        public SelectCommand AddFilter(string filter)
        {
            this.filters.Add(filter);
            return this;
        }

        public SelectCommand AddSource(string source)
        {
            this.sources.Add(source);
            return this;
        }

        public SelectCommand CrossApply(string source, string expression, string with = null)
        {
            if (!string.IsNullOrEmpty(with))
            {
                with = " WITH " + with;
            }
            // Example: ("t", "OPENJSON(t.data)", "(id int)") gives "t CROSS APPLY OPENJSON(t.data)
            // WITH (id int)"; with no 'with', a trailing space remains.
            this.sources.Add($"{source} CROSS APPLY {expression} {with}");
            return this;
        }

        public SelectCommand AddExpression(CommonExpression expression)
        {
            this.expressions.Add(expression);
            return this;
        }

        public SelectCommand AddAliasedSource(string source, string alias)
        {
            // Example: ("SELECT 1", "x") gives "(SELECT 1) as x", usable as a derived-table
            // source.
            this.sources.Add("(" + source + ") as " + alias);
            return this;
        }

        /// <summary>
        /// When the exact source string is already listed, the join text is appended to that entry
        /// in place, so "T" becomes "T LEFT JOIN ..." instead of a second comma-separated source;
        /// otherwise a new entry is added.
        /// </summary>
        public SelectCommand AddJoinedSources(string source, string join)
        {
            int idx = this.sources.FindIndex(item => item == source);
            if (idx != -1)
            {
                this.sources[idx] = source + " " + join;
                return this;
            }

            this.sources.Add(source + " " + join);
            return this;
        }

        public SelectCommand SetDistinct()
        {
            this.distinct = true;
            return this;
        }

        public SelectCommand SetOrder(string order)
        {
            this.order = order;
            return this;
        }

        public bool IsOrderSet()
            => !string.IsNullOrEmpty(this.order);

        public string UnionAll(SelectCommand right)
        {
            // Each side renders its own ORDER BY and paging independently.
            return this.Build() + " UNION ALL " + right.Build();
        }

        public string Filter
        {
            get
            {
                if (!this.filters.Any())
                {
                    return null;
                }
                // Example: filters "a = 1" and "b = 2" give "(a = 1) AND (b = 2)"; the parentheses
                // keep OR inside one filter from binding across others.
                return string.Join(" AND ", this.filters.Select(item => "(" + item + ")"));
            }
        }

        public string Source
        {
            get => string.Join(',', this.sources);
        }

        public string Build()
        {
            var query = new StringBuilder();
            if (this.expressions.Any())
            {
                query.Append("WITH ");
                query.Append(string.Join(",", this.expressions.Select(cte => $"{cte.Name} AS({cte.Expression})")));
            }

            query.Append(distinct ? "SELECT DISTINCT " : "SELECT ");
            query.Append($"{string.Join(", ", this.columns.Distinct())} ");
            query.Append($"FROM {this.Source} ");
            string filter = this.Filter;
            if (!filter.IsEmpty())
            {
                query.Append("WHERE ").Append(filter).Append(" ");
            }
            if (this.groupBy.Any())
            {
                query.Append("GROUP BY ").Append(string.Join(", ", this.groupBy.Select(item => "(" + item + ")"))).Append(" ");
            }
            if (!string.IsNullOrEmpty(this.order))
            {
                query.Append($"ORDER BY {this.order} ");
            }
            if (IsPaged())
            {
                // SQL Server needs ORDER BY before OFFSET/FETCH, so persistentId is used when no
                // order is set. Example: skip 40, top 20 gives "ORDER BY persistentId OFFSET 40
                // ROWS FETCH NEXT 20 ROWS ONLY".
                if (string.IsNullOrEmpty(this.order))
                {
                    query.Append($"ORDER BY persistentId ");
                }
                query.Append($"OFFSET {this.skip} ROWS FETCH NEXT {this.top} ROWS ONLY ");
            }
            return query.ToString();
        }

        private bool IsPaged()
        {
            return this.skip != 0 || this.top != 0;
        }
    }
}
