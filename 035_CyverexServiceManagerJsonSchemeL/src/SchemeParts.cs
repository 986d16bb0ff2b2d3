using System;

namespace Cyverex.ServiceManager.JsonScheme.Logic
{
    /// <summary>
    /// String constants that could be merged into templates.
    /// </summary>
    public sealed class SchemeParts
    {
        /// <summary>
        /// Prefix for API.
        /// </summary>
        public const string ApiPrefix = "v0";

        /// <summary>
        /// Scheme prefix.
        /// </summary>
        public const string Root = "scheme";

        /// <summary>
        /// Content part.
        /// </summary>
        public const string Content = "content";

        /// <summary>
        /// Editing form.
        /// </summary>
        public const string Form = "form";

        /// <summary>
        /// Properties part.
        /// </summary>
        public const string Properties = "props";
       
        /// <summary>
        /// Editing form.
        /// </summary>
        public const string Edit = "edit";

        /// <summary>
        /// New object panel.
        /// </summary>
        public const string NewObjectPanel = "new";

        /// <summary>
        /// Gets editing form path.
        /// </summary>
        /// <param name="objectPath">Navigation path to object (Menu).</param>
        /// <param name="propertySet">Property set.</param>
        /// <returns>Editing form path.</returns>
        public static string GetEditFormPath(string objectPath, string propertySet)
            => Form + '/' + Edit + '/' + objectPath + "?propertySet=" + propertySet;

        /// <summary>
        /// Gets action in API.
        /// </summary>
        /// <param name="objectPath">Navigation path to object (Menu).</param>
        /// <returns>Relative path in api controller.</returns>
        public static string GetApiPath(string objectPath)
            => ApiPrefix + '/' + objectPath;
    }
}
