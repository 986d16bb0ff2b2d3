using System;

namespace Cyverex.Api.Core.Contracts.Model
{
    /// <summary>
    /// Run History information for shaders
    /// </summary>
    public class RunHistoryInfo
    {
        /// <summary>
        /// Shader Id
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Last run count
        /// </summary>
        public long? LastRunCount { get; set; }

        /// <summary>
        /// Total run count
        /// </summary>
        public long? TotalRunCount { get; set; }

    }
}
