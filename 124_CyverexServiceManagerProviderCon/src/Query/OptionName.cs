namespace Cyverex.ServiceManager.Provider.Contracts.Query
{
    /// <summary>
    /// Represents a set default option names to be used in custom usage of query options
    /// </summary>
    public static class OptionName
    {
        /// <summary>
        /// Constant for the delta
        /// </summary>
        public const string Delta = "$delta";

        /// <summary>
        /// Constant for the delta token
        /// </summary>
        public const string DeltaToken = "$deltatoken";

        /// <summary>
        /// Constant for the orderby option.
        /// </summary>
        public const string OrderBy = "$orderby";

        /// <summary>
        /// Constant for the expand option.
        /// </summary>
        public const string Expand = "$expand";

        /// <summary>
        /// Constant for the select option.
        /// </summary>
        public const string Select = "$select";

        /// <summary>
        /// Constant for the skip option.
        /// </summary>
        public const string Skip = "$skip";

        /// <summary>
        /// Constant for the skip token option.
        /// </summary>
        public const string SkipToken = "$skiptoken";

        /// <summary>
        /// Constant for the top option.
        /// </summary>
        public const string Top = "$top";

        /// <summary>
        /// Constant for the filter option.
        /// </summary>
        public const string Filter = "$filter";

        /// <summary>
        /// Represents the Constant for the apply option
        /// </summary>
        public const string Apply = "$apply";

        /// <summary>
        /// Represents the $advancedSearch option name
        /// </summary>
        public const string AdvancedSearch = "$advancedSearch";

        /// <summary>
        /// Represents the $count option name
        /// </summary>
        public const string Count = "$count";
    }
}
