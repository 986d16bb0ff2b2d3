using System.Collections.Generic;
using System.Linq;

namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    /// <summary>
    /// Apply option
    /// </summary>
    public class ApplyOption : QueryOption
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ApplyOption"/> class.
        /// </summary>
        /// <param name="value">The value.</param>
        public ApplyOption(string value) : base("$apply", value)
        {

        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplyOption"/> class.
        /// </summary>
        /// <param name="distinctNames">The distinct names</param>
        public ApplyOption(params string[] distinctNames) : base("$apply", BuildClause(null, distinctNames, null))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplyOption"/> class.
        /// </summary>
        /// <param name="groupNames">The group names</param>
        /// <param name="countAlias">The count alias</param>
        public ApplyOption(IEnumerable<string> groupNames, string? countAlias) : base("$apply", BuildClause(null, groupNames, countAlias))
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplyOption"/> class.
        /// </summary>
        /// <param name="filter">The filter</param>
        /// <param name="groupNames">The group names</param>
        /// <param name="countAlias">The count alias</param>
        public ApplyOption(string filter, IEnumerable<string> groupNames, string? countAlias) : base("$apply", BuildClause(filter, groupNames, countAlias))
        {
        }

        private static string BuildClause(string? filter, IEnumerable<string>? groupNames, string? countAlias)
        {
            var result = string.Empty;
            // With no group names the clause stays empty. A lone filter is then ignored, because
            // the check below needs a non-empty result.
            if (groupNames != null && groupNames.Any())
            {
                if (countAlias is not null)
                    result = $"groupby(({string.Join(", ", groupNames)}), aggregate($count as {countAlias}))";
                else
                    result = "groupby((" + string.Join(", ", groupNames) + "))";
            }

            // Example: filter "a eq 1" with groups ["x","y"] and alias "n" gives "filter(a eq
            // 1)/groupby((x, y), aggregate($count as n))".
            if (!string.IsNullOrEmpty(filter) && !string.IsNullOrEmpty(result))
                result = "filter(" + filter + ")/" + result;

            return result;
        }
    }
}
