/*
 * Result of trying to access a storage location. storageId, the requested path and its resolved
 * paths are marked Required, and the optional failure property holds an executionError.
 */
using Cyverex.ServiceManager.Schema.Contracts.Attributes;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class locationAccessResult : GraphObject
    {
        [Required]
        public string? storageId
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        [Required]
        public string? path
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        /// <summary>
        /// resolvedPaths is an array, so one requested path can map to several resolved locations.
        /// </summary>
        [Required]
        public string[]? resolvedPaths
        {
            get => GetMember<string[]?>();
            set => SetMember(value);
        }
        public executionError? failure
        {
            get => GetMember<executionError?>();
            set => SetMember(value);
        }
    }
}
