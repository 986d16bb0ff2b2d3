namespace Cyverex.ServiceManager.Storage
{
    /// <summary>
    /// The names of the properties every stored object may carry, as the repository reads and
    /// writes them.
    /// </summary>
    internal static class CommonProps
    {
        public const string id = "id";
        public const string objectType = "objectType";
        public const string nestedType = "nestedType";
        public const string contentType = "contentType";
        public const string path = "path";
        public const string size = "size";
    }
}
