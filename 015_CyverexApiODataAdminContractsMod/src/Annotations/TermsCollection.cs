using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.Api.OData.Admin.Contracts.Model.Annotations
{
    /// <summary>
    /// The terms a caller asks for: all of them, or the listed ones (compared without regard to case).
    /// </summary>
    public sealed class TermsCollection
    {
        public bool IsAll { get; set; }

        public IEnumerable<string> Values { get; set; } = Enumerable.Empty<string>();

        public bool IsPresent(string term)
        {
            return IsAll || Values.Contains(term, StringComparer.OrdinalIgnoreCase);
        }
    }
}
