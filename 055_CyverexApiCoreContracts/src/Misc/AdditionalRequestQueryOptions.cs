namespace Cyverex.Api.Core.Contracts.Misc
{
    /// <summary>
    /// Additioal request query options for GET request
    /// </summary>
    public class AdditionalRequestQueryOptions : IAdditionalRequestQueryOptions
    {
        /// <summary>
        /// Anonymize data option. 
        /// </summary>
        public const string AnonymizeData = "AnonymizeData";

        /// <summary>
        /// Anonymize data option. 
        /// </summary>
        public bool IsAnonymizeData { get; set; }
    }
}
