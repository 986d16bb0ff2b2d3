/*
 * Holds one analyzer finding as a GraphObject. Every property reads and writes through the
 * inherited GetMember and SetMember calls instead of a backing field. healthCheckTestResult holds
 * an array of these under bpaResults, so each instance is one rule outcome tagged with its
 * computer, model and rule identifiers.
 */
namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    /// <summary>
    /// The class keeps only the implicit default constructor, so unlike the command classes it
    /// assigns no objectType value of its own.
    /// </summary>
    public class bpaResult : GraphObject
    {
        public string? Category
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? Compliance
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? ComputerName
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? Context
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        /// <summary>
        /// Excluded is a string rather than a bool, so readers compare its text instead of testing
        /// a flag.
        /// </summary>
        public string? Excluded
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? Help
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? Impact
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        /// <summary>
        /// ModelId, SubModelId, RuleId, ResultId and ResultNumber are all strings, so any numeric
        /// ordering of results has to be parsed by the reader.
        /// </summary>
        public string? ModelId
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? NeutralCategory
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? NeutralSeverity
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? Problem
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? Resolution
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? ResultId
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? ResultNumber
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? RuleId
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        /// <summary>
        /// Severity is the only property declared with the bpaSeverity type, and it is not
        /// nullable; NeutralSeverity and NeutralCategory beside it are plain strings.
        /// </summary>
        public bpaSeverity Severity
        {
            get => GetMember<bpaSeverity>();
            set => SetMember(value);
        }
        public string? Source
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? SubModelId
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? Title
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
    }
}
