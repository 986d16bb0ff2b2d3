namespace Cyverex.Graph.PowerShell.Model.Schema
{
    /// <summary>
    /// Represents CGraph schema object. That is either a type or a collection.
    /// </summary>
    public abstract class ODataSchemaObject
    {
        /// <summary>
        /// Gets or sets object name without namespace.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets object namespace.
        /// </summary>
        internal string Namespace { get; set; }

        /// <summary>
        /// Gets full object name with the namespace.
        /// </summary>
        public string FullName
        {
            get
            {
                if (Namespace != null)
                {
                    return Namespace + "." + Name;
                }

                return Name;
            }
        }

        /// <summary>
        /// Returns a string that represents the current object.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
