/*
 * Describes an entity type by name and namespace, passing both to the base descriptor.
 */
namespace Cyverex.Graph.Client.OData.Schema {
    public sealed class ODataEntityTypeDescriptor : ODataTypeDescriptor {

        public ODataEntityTypeDescriptor (string name, string ns) : base(name, ns) { }

        internal ODataEntityTypeDescriptor () { }

        /// <summary>
        /// Settable only inside this assembly; defaults to false.
        /// </summary>
        public bool IsOpen { get; internal set; }

    }
}
