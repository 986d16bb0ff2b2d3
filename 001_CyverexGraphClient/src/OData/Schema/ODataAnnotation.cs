using Cyverex.Graph.Common;
using Microsoft.OData.Edm;
using Microsoft.OData.Edm.Vocabularies;

namespace Cyverex.Graph.Client.OData.Schema
{
    /// <summary>
    /// Class holding an Annotation in schema
    /// </summary>
    public sealed class ODataAnnotation : ODataSchemaElement
    {
        /// <summary>
        /// Creates an instance of ODataAnnotation
        /// </summary>
        internal ODataAnnotation()
        {
        }

        /// <summary>
        /// Creates an instance of ODataAnnotation
        /// </summary>
        public ODataAnnotation(string name, ODataAnnotationValue value)
        {
            // Only the public constructor checks for null; the internal one leaves Name and Value
            // for the builders to set.
            ExceptionHelper.CheckArgumentNotNull(name, "name");
            ExceptionHelper.CheckArgumentNotNull(value, "value");

            Name = name;
            Value = value;
        }

        /// <summary>
        /// Gets the namespace of the type.
        /// </summary>
        public string Namespace { get; internal set; }

        /// <summary>
        /// Gets a value that represents the annotation's value
        /// </summary>
        public ODataAnnotationValue Value { get; internal set; }

        /// <summary>
        /// Gets the full name of the element.
        /// </summary>
        public override string FullName => string.IsNullOrWhiteSpace(Namespace) ? Name : Namespace + "." + Name;
    }
}
