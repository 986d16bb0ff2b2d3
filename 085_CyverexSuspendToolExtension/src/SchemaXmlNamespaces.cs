namespace Cyverex.SuspendTool.Extension
{
    /// <summary>
    /// Xml namespace for schema, don't change it unless you also change the auto-generated
    /// class file XSS.cs.
    /// </summary>
    public static class SchemaXmlNamespaces
    {
        /// <summary>
        /// The namespace string must match the generated schema classes exactly, or deserialization
        /// will not find the nodes.
        /// </summary>
        public const string CyverexNSP = "urn:schemas-com:Cyverex.SuspendTool";      
    }
}
