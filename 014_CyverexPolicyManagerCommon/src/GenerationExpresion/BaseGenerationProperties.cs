namespace Cyverex.PolicyManager.Common.GenerationExpresion
{
    /// <summary>
    /// Shared settings for generation tokens; ExcludeAdditionalString is only relevant when
    /// ExcludeAdditional is set.
    /// </summary>
    public abstract class BaseGenerationProperties
    {
        /// <summary>
        /// Gets or sets the rule:how to exclude special chars
        /// </summary>
        public ExcludeChars ExcludeCharAction { get; set; }

        /// <summary>
        /// Gets or sets the value indicating if additional chars must be excluded
        /// </summary>
        public bool ExcludeAdditional { get; set; }

        /// <summary>
        /// Gets or sets the additional chars to be excluded
        /// </summary>
        public string ExcludeAdditionalString { get; set; }

        /// <summary>
        /// Gets or sets the chars to be excluded
        /// </summary>
        public string ExcludeCharsString { get; set; }

        /// <summary>
        /// Gets or sets the case transform rule
        /// </summary>
        public CaseConversion CaseOperation { get; set; }
    }
}
