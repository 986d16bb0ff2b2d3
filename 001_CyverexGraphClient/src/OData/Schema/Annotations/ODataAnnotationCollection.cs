using System;
using System.Collections.Generic;
using System.Linq;

namespace Cyverex.Graph.Client.OData.Schema.Annotations
{
    /// <summary>
    /// The annotations of one schema element, in the order they were added.
    /// </summary>
    public sealed class ODataAnnotationCollection : IEnumerable<ODataAnnotation>
    {
        private readonly List<ODataAnnotation> _annotations = new List<ODataAnnotation>();

        public int Count => _annotations.Count;

        internal void Add(ODataAnnotation annotation) => _annotations.Add(annotation);

        /// <summary>
        /// The last annotation with this full term name, or null.
        /// </summary>
        public ODataAnnotation Find(string term) =>
            _annotations.LastOrDefault(a => string.Equals(a.FullName, term, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The string value of the term, or null when the element has no such string annotation.
        /// </summary>
        public string GetStringValue(string term) => (Find(term)?.Value as ODataAnnotationStringValue)?.StringValue;

        public IEnumerator<ODataAnnotation> GetEnumerator() => _annotations.GetEnumerator();

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
