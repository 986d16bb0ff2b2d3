/*
 * Outcome of one health test as returned in checkADHealthCommandResult.testResults. The Jobs
 * models are imported for executionError and executionResult.
 */
using Cyverex.ServiceManager.Schema.Contracts.Models.Jobs;

namespace Cyverex.ServiceManager.Schema.Contracts.Models.Agents
{
    public class healthCheckTestResult : GraphObject
    {
        /// <summary>
        /// test is a string rather than a healthCheckTest, so a result refers to its test by text.
        /// </summary>
        public string? test
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        public string? message
        {
            get => GetMember<string?>();
            set => SetMember(value);
        }
        /// <summary>
        /// errors and warnings share the executionError type, so only the property a record sits in
        /// tells them apart. bpaResults holds any analyzer findings for the test.
        /// </summary>
        public executionError[]? errors
        {
            get => GetMember<executionError[]?>();
            set => SetMember(value);
        }
        public executionError[]? warnings
        {
            get => GetMember<executionError[]?>();
            set => SetMember(value);
        }
        public executionResult? executionResult
        {
            get => GetMember<executionResult?>();
            set => SetMember(value);
        }
        public bpaResult[]? bpaResults
        {
            get => GetMember<bpaResult[]?>();
            set => SetMember(value);
        }
    }
}
